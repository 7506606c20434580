using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalvoNo.Assistant
{
    /// <summary>
    /// 生成发给 Photoshop（ExtendScript/JavaScript）的渲染脚本。
    /// 与原版 Generator 的语义对齐：智能对象替换 + 文字发光匹配 + 多格式导出。
    /// </summary>
    internal static class PsScript
    {
        private const string Body = @"
var POD_RESULT = (function () {
    var doc = null;
    var prevDialogs = null;
    var prevUnits = null;
    var prevVisible = null;
    var preDocs = [];

    function writeResult(t) {
        var f = new File(POD_CFG.result);
        f.encoding = 'UTF8';
        if (f.open('w')) { f.write(t); f.close(); }
    }
    // 进度心跳：'<epoch毫秒>|<阶段>'。看门狗每秒读一次，停滞过久就去找 PS 弹窗。
    // 注意：这里只是给外部观察用，任何失败都不能影响出图，所以整体 try 包死。
    function tick(stage) {
        try {
            var f = new File(POD_CFG.progress);
            f.encoding = 'UTF8';
            if (f.open('w')) { f.write('' + (new Date()).getTime() + '|' + stage); f.close(); }
        } catch (e) { }
    }
    // 诊断输出：只在「本该成功却没成功」的地方写一行，由 C# 侧读走记进日志。
    // 典型场景：收尾的 doc.close() 抛异常 —— 关不掉的文档会在 PS 里堆着吃内存，
    // 堆到一定程度 PS 就会弹「读取图层数据出错」，而那个框脚本关不掉。
    function diag(msg) {
        try {
            var f = new File(POD_CFG.diag);
            f.encoding = 'UTF8';
            if (f.open('a')) { f.writeln(msg); f.close(); }
        } catch (e) { }
    }
    function px(v) { return v.as('px'); }
    function findLayer(container, name) {
        var layers = container.layers;
        for (var i = 0; i < layers.length; i++) {
            var l = layers[i];
            if (l.name === name) return l;
            if (l.typename === 'LayerSet') {
                var r = findLayer(l, name);
                if (r) return r;
            }
        }
        return null;
    }
    function setVisibleDeep(set, flag) {
        set.visible = flag;
        var kids = set.layers;
        for (var i = 0; i < kids.length; i++) {
            kids[i].visible = flag;
            if (kids[i].typename === 'LayerSet') setVisibleDeep(kids[i], flag);
        }
    }
    function hexToColor(hex) {
        var h = ('' + hex).replace('#', '');
        if (h.length !== 6) return null;
        var c = new SolidColor();
        c.rgb.hexValue = h.toUpperCase();
        return c;
    }

    // ================== 智能对象替换（逐行对标原版 Generator.exe）==================
    // 原版 MainWindow_utf8.cs 主循环 SMARTOBJECT 分支（L1512~L1868）的真实顺序：
    //   0) doc.activeLayer = lay;  rect = PsHelper.getTrect(lay);  Kind == 17(智能对象)?
    //   1) ishebeng = (nowdoc.layers.count == 1 && nowdoc.layers[0].isBackgroundLayer)  ← 进内部前算
    //   2) editimg(app)              = executeAction('placedLayerEditContents')
    //      nowdoc = app.ActiveDocument;  tmplay = nowdoc.ActiveLayer
    //   3) placeEvent(app, img)      置入新素材
    //      tmplay2 = nowdoc.ActiveLayer
    //   4) tmplay2.Rotate(Angle); rasterizeLayer(app)
    //   5) suofang(app, tmplay2, [nowdoc.Width, nowdoc.Height], Border, Scale, Aignment)
    //        ↑ 第 4 参 ist = Border（恒 0）→ 走 getTrect(app) 分支！
    //          所以「基准」是 getTrect 读到的 smartObjectMore.transform[0][1][2][7]，
    //          NOT nowdoc.Width/Height。老版这个 rect 只拿去算 w/h 的**目标**值，
    //          w2/h2 的**当前**值依然取 lay.Bounds。
    //   6) duqi(app, nowdoc, tmplay2, Border, Aignment)
    //        ↑ 同样 ist=Border=0 → 基准 rect = getTrect(app)；居中基准 w/h 取 tmplay1(nowdoc)
    //   7) tmplay.Delete()
    //   8) ishebeng ? (nowdoc.Flatten(); SaveAs(wiimoo.jpg, quality10); close(SaveOptions.NO→2); Updataimg)
    //              : nowdoc.close(1)
    //        注意：非 ishebeng 分支**不存盘**！因为 replaceContents 会把内部文档的
    //        当前内容直接读走，不需要中间文件。
    //   9) placedLayerReplaceContents 由后面的统一收尾干（见 Updataimg 等价实现）
    //
    // ★ 2026-10-19 现场结论：早先认为「replace 会自动铺满」，所以只做了 replace。
    //   实测新素材进不去智能对象画布（撑不满），老版产物却是撑满且居中的。
    //   差别就在 3)~6) 这几步 —— 必须补上，缺一不可。
    // ===================================================================================

    function anchorCode(name) {
        var s = ('' + name).toLowerCase();
        if (s === 'bottom-left') return 1;
        if (s === 'bottom-center' || s === 'bottom') return 2;
        if (s === 'bottom-right') return 3;
        if (s === 'middle-left' || s === 'left') return 4;
        if (s === 'middle-right' || s === 'right') return 6;
        if (s === 'top-left') return 7;
        if (s === 'top-center' || s === 'top') return 8;
        if (s === 'top-right') return 9;
        return 5; // center
    }
    function anchorEnum(code) {
        if (code === 1) return AnchorPosition.BOTTOMLEFT;
        if (code === 2) return AnchorPosition.BOTTOMCENTER;
        if (code === 3) return AnchorPosition.BOTTOMRIGHT;
        if (code === 4) return AnchorPosition.MIDDLELEFT;
        if (code === 6) return AnchorPosition.MIDDLERIGHT;
        if (code === 7) return AnchorPosition.TOPLEFT;
        if (code === 8) return AnchorPosition.TOPCENTER;
        if (code === 9) return AnchorPosition.TOPRIGHT;
        return AnchorPosition.MIDDLECENTER;
    }
    // fit 名 → 原版 Scale 编码：0 定界框变形 / 1 拉伸铺满 / 2 填充 / 3 限制
    function fitCode(name) {
        var s = ('' + name).toLowerCase();
        if (s === 'stretch' || s === '0') return 0;
        if (s === 'contain' || s === '2') return 2;
        if (s === 'cover' || s === '3') return 3;
        return 1;
    }

    function getBounds(lay) {
        var b = lay.bounds;
        return [px(b[0]), px(b[1]), px(b[2]), px(b[3])];
    }

    // 原版 PsHelper.getTrect：读当前活动图层（智能对象）的 smartObjectMore.transform
    // 取 [0][1][2][7] 四个值 = 内部画布在外部坐标系下的 left/top/right/bottom。
    // 失败时原版回退 app.ActiveDocument.ActiveLayer.Bounds —— 这里同样兜底。
    function getTrect() {
        var rect = [0, 0, 0, 0];
        try {
            var r = new ActionReference();
            r.putEnumerated(charIDToTypeID('Lyr '), charIDToTypeID('Ordn'), charIDToTypeID('Trgt'));
            var d = executeActionGet(r);
            var more = d.getObjectValue(stringIDToTypeID('smartObjectMore'));
            var t = more.getList(stringIDToTypeID('transform'));
            rect[0] = t.getDouble(0);
            rect[1] = t.getDouble(1);
            rect[2] = t.getDouble(2);
            rect[3] = t.getDouble(7);
            return rect;
        } catch (e) {
            try {
                var b = app.activeDocument.activeLayer.bounds;
                return [px(b[0]), px(b[1]), px(b[2]), px(b[3])];
            } catch (e2) { }
            return rect;
        }
    }

    // 置入文件：原版 PsHelper.placeEvent 逐字同参
    //   putPath(null, file) / freeTransformCenterState=QCSAverage / offset=(0,0) distanceUnit
    function placeFile(file) {
        var d = new ActionDescriptor();
        d.putPath(charIDToTypeID('null'), file);
        d.putEnumerated(stringIDToTypeID('freeTransformCenterState'),
                        stringIDToTypeID('quadCenterState'),
                        stringIDToTypeID('QCSAverage'));
        var off = new ActionDescriptor();
        off.putUnitDouble(stringIDToTypeID('horizontal'), stringIDToTypeID('distanceUnit'), 0);
        off.putUnitDouble(stringIDToTypeID('vertical'), stringIDToTypeID('distanceUnit'), 0);
        d.putObject(stringIDToTypeID('offset'), stringIDToTypeID('offset'), off);
        executeAction(stringIDToTypeID('placeEvent'), d, DialogModes.NO);
    }

    // 原版 PsHelper.suofang(app, lay, rect, ist, type, anchor) 的逐行等价实现。
    //   ★ 反编译确认（L10443~10520）：w/h 目标值恒来自 rect 参数；
    //     ist==0 时只有 w2/h2（当前值）改用 getTrect() —— 而此时活动层已被栅格化，
    //     smartObjectMore 不存在 → getTrect 异常回退 lay.Bounds，等效于置入层自身尺寸。
    //   type: 1 拉伸铺满（非等比）2 填充（等比塞入）3 限制（等比填满）
    function suofang(lay, rect, ist, type, anchor) {
        var w = rect[0], h = rect[1];
        var w2, h2, b, r2;
        if (ist === 0) {
            r2 = getTrect();
            w2 = r2[2] - r2[0];
            h2 = r2[3] - r2[1];
        } else {
            b = getBounds(lay);
            w2 = b[2] - b[0];
            h2 = b[3] - b[1];
        }
        if (w2 <= 0 || h2 <= 0 || w <= 0 || h <= 0) return;
        var anc = anchorEnum(anchor);
        if (type === 1) {
            lay.resize(w / w2 * 100, h / h2 * 100, anc);
        } else if (type === 2) {
            if (w2 > h2) {
                if (w / w2 * h2 > h) lay.resize(h / h2 * 100, h / h2 * 100, anc);
                else lay.resize(w / w2 * 100, w / w2 * 100, anc);
            } else {
                if (h / h2 * w2 > w) lay.resize(w / w2 * 100, w / w2 * 100, anc);
                else lay.resize(h / h2 * 100, h / h2 * 100, anc);
            }
        } else if (type === 3) {
            if (w2 < h2) {
                if (w / w2 * h2 < h) lay.resize(h / h2 * 100, h / h2 * 100, anc);
                else lay.resize(w / w2 * 100, w / w2 * 100, anc);
            } else {
                if (h / h2 * w2 < w) lay.resize(w / w2 * 100, w / w2 * 100, anc);
                else lay.resize(h / h2 * 100, h / h2 * 100, anc);
            }
        } else {
            lay.resize(w / w2 * 100, h / h2 * 100, anc);
        }
    }

    // 原版 PsHelper.duqi(app, tmplay1, tmplay2, dqfs, dqfx) 的逐行等价实现。
    //   tmplay1 = 提供画布尺寸的对象（Document 用 Width/Height，ArtLayer 用 Bounds 宽高）
    //   dqfs==0 → 基准 rect = getTrect(app)；dqfs==1 → 基准 rect = tmplay2.Bounds
    //   dqfx 1~9 = 小键盘方位，5 = 正中
    function duqi(tmplay1, tmplay2, dqfs, dqfx) {
        var x = 0, y = 0, x2 = 0, y2 = 0, w = 0, h = 0;
        try {
            if (tmplay1.typename === 'Document') {
                x2 = 0; y2 = 0;
                w = px(tmplay1.width);
                h = px(tmplay1.height);
            } else if (tmplay1.typename === 'ArtLayer') {
                var rb = tmplay1.bounds;
                x2 = px(rb[0]); y2 = px(rb[1]);
                w = px(rb[2]) - x2;
                h = px(rb[3]) - y2;
            }
            app.activeDocument.activeLayer = tmplay2;

            var rect2;
            if (dqfs === 0) rect2 = getTrect();
            else if (dqfs === 1) {
                var b2 = tmplay2.bounds;
                rect2 = [px(b2[0]), px(b2[1]), px(b2[2]), px(b2[3])];
            } else rect2 = [0, 0, 0, 0];

            var x3 = rect2[0], y3 = rect2[1];
            var w2 = rect2[2] - x3;
            var h2 = rect2[3] - y3;

            if (dqfx === 1) { x = x2; y = h - h2 + y2; }
            else if (dqfx === 2) { x = w / 2 - w2 / 2 + x2; y = h - h2 + y2; }
            else if (dqfx === 3) { x = w - w2 + x2; y = h - h2 + y2; }
            else if (dqfx === 4) { x = x2; y = h / 2 - h2 / 2 + y2; }
            else if (dqfx === 5) { x = w / 2 - w2 / 2 + x2; y = h / 2 - h2 / 2 + y2; }
            else if (dqfx === 6) { x = w - w2 + x2; y = h / 2 - h2 / 2 + y2; }
            else if (dqfx === 7) { x = x2; y = y2; }
            else if (dqfx === 8) { x = w / 2 - w2 / 2 + x2; y = y2; }
            else if (dqfx === 9) { x = w - w2 + x2; y = y2; }
            tmplay2.translate(x - x3, y - y3);
            return 'ok';
        } catch (e) {
            return '' + (e.message || e);
        }
    }

    // 原版 PsHelper.rasterizeLayer：
    //   putEnumerated(stringIDToTypeID('layer'), stringIDToTypeID('ordinal'), stringIDToTypeID('targetEnum'))
    //   + putReference(stringIDToTypeID('null'), ref)
    //   + executeAction(stringIDToTypeID('rasterizeLayer'), d, DialogModes.DisplayNoDialogs)
    function rasterizeLayer() {
        try {
            var d = new ActionDescriptor();
            var r = new ActionReference();
            r.putEnumerated(stringIDToTypeID('layer'), stringIDToTypeID('ordinal'), stringIDToTypeID('targetEnum'));
            d.putReference(stringIDToTypeID('null'), r);
            executeAction(stringIDToTypeID('rasterizeLayer'), d, DialogModes.DisplayNoDialogs);
            return true;
        } catch (e) { return false; }
    }

    // 原版 PsHelper.Updataimg：placedLayerReplaceContents(文件)
    function updateImage(file) {
        var d = new ActionDescriptor();
        d.putPath(charIDToTypeID('null'), file);
        executeAction(stringIDToTypeID('placedLayerReplaceContents'), d, DialogModes.NO);
    }

    // 单张素材替换进一个智能对象。返回诊断字符串（成功为 'ok'）
    // 逐行对标 MainWindow_utf8.cs L1512~L1868 的 SMARTOBJECT 分支。
    function replaceSmart(lay, op) {
        var inner = null;
        var ishebeng = false;
        try {
            doc.activeLayer = lay;
            if (!lay.visible) lay.visible = true;   // 隐藏组里 replace/edit 会报「当前不可用」

            var srcFile = new File(op.src);
            if (!srcFile.exists) return '素材不存在：' + op.src;

            // ---- 1) 进入智能对象内部 ----
            // ★ 不能用「文档标题变没变」判断成功：PS 给内部文档起的名字与模板同名，
            //   标题一模一样（2026-10-19 实测，报「进入智能对象失败：1」）。
            //   判据：进内部会多出一个文档。文档数没涨 = 没进去。
            var docsBefore = app.documents.length;
            var d0 = new ActionDescriptor();
            executeAction(stringIDToTypeID('placedLayerEditContents'), d0, DialogModes.NO);
            inner = app.activeDocument;
            if (!inner || app.documents.length <= docsBefore)
                return '进入智能对象失败（文档数 ' + docsBefore + '→' + app.documents.length + '）：' + op.layer;

            // 原版：ishebeng 在进内部时就算（进内部后层数会变，算晚了就不准）
            try {
                if (inner.layers.length === 1 && inner.layers[0].isBackgroundLayer) ishebeng = true;
            } catch (eb) { }

            var oldLay = inner.activeLayer;   // = 原版 tmplay

            // ---- 2) 置入新素材 ----
            placeFile(srcFile);
            var placed = inner.activeLayer;   // = 原版 tmplay2

            // ---- 3) 旋转 + 栅格化 ----
            // 原版是无条件 Rotate(angle)（try 包裹），Angle=0 也调 —— Rotate(0) 会触发
            // 一次插值重采样，产物像素与之相关，必须照抄不能省。
            try { placed.rotate(op.angle); } catch (e1) { diag('ROTATE-FAIL|' + op.layer + '|' + (e1.message || e1)); }
            rasterizeLayer();

            // ---- 4) 拉伸铺满 ----
            // 原版：suofang(app, tmplay2, [nowdoc.Width, nowdoc.Height], Border, Scale, Aignment)
            //   第 4 参 ist = Border（恒 0）→ 内部改走 getTrect() 基准
            var fc = fitCode(op.fit);
            var anch = anchorCode(op.anchor);
            try {
                var docW1 = px(inner.width), docH1 = px(inner.height);
                suofang(placed, [docW1, docH1], op.border, fc, anch);
            }
            catch (e2) { diag('SUOFANG-FAIL|' + op.layer + '|' + (e2.message || e2)); }

            // ---- 5) 居中/对齐 ----
            // 原版：duqi(app, nowdoc, tmplay2, Border, Aignment) —— 第 4 参 dqfs = Border（恒 0）
            var dr = 'ok';
            try { dr = duqi(inner, placed, op.border, anch); }
            catch (e3) { dr = '' + (e3.message || e3); }
            if (dr !== 'ok') diag('DUQI-FAIL|' + op.layer + '|' + dr);

            // ---- 6) 删旧层（原版 tmplay.Delete()，无条件删）----
            try {
                inner.activeLayer = oldLay;
                oldLay.remove();
            } catch (e4) { diag('REMOVE-OLD-FAIL|' + op.layer + '|' + (e4.message || e4)); }
            inner.activeLayer = placed;

            // ---- 7) 收口 ----
            //  原版 close 的参数是 COM SavingOptions：1=psSaveChanges，2=psDoNotSaveChanges
            //  ishebeng：Flatten → SaveAs(yhcpod.jpg, quality 10) → close(2 不保存) → Updataimg(jpg)
            //  否则    ：close(1 保存) —— 内部文档保存时父智能对象自动更新，不需要 replaceContents
            // ★ 2026-10-30 老板拍板：过道文件由原版 wiimoo.jpg 改名 **yhcpod.jpg**，且跑完即删（原版留着）
            if (ishebeng) {
                try { inner.flatten(); } catch (e5) { diag('FLATTEN-FAIL|' + op.layer + '|' + (e5.message || e5)); }
                var tmpf = new File(Folder.temp.fsName + '/yhcpod.jpg');
                var j = new JPEGSaveOptions();
                j.quality = 10;
                try { inner.saveAs(tmpf, j, true, Extension.LOWERCASE); } catch (e6) { diag('SAVEAS-FAIL|' + op.layer + '|' + (e6.message || e6)); }
                try { inner.close(SaveOptions.DONOTSAVECHANGES); } catch (e7) { }
                inner = null;
                app.activeDocument = doc;
                doc.activeLayer = lay;
                try { updateImage(tmpf); } catch (e8) { diag('UPDATAIMG-FAIL|' + op.layer + '|' + (e8.message || e8)); }
                try { if (tmpf.exists) tmpf.remove(); } catch (e9) { }
            } else {
                try { inner.close(SaveOptions.SAVECHANGES); } catch (e10) { diag('CLOSE-SAVE-FAIL|' + op.layer + '|' + (e10.message || e10)); }
                inner = null;
                app.activeDocument = doc;
                doc.activeLayer = lay;
            }
            return 'ok';
        } catch (err) {
            var msg = err && err.message ? err.message : ('' + err);
            // 兜底：内部文档没关掉就先去关，免得堆在 PS 里吃内存
            try {
                if (inner && app.documents.length > 1) {
                    app.activeDocument = inner;
                    inner.close(SaveOptions.DONOTSAVECHANGES);
                }
            } catch (e11) { }
            try { app.activeDocument = doc; doc.activeLayer = lay; } catch (e12) { }
            return msg;
        }
    }

    // 命名占位符替换（原版 template.js 语义）：%素材% / %模版% / %日期%
    //   %素材% = 第一张原图的基础名（去扩展名，**保留 (N)**）
    //   %模版% = 模板文件名（去扩展名）
    //   %日期% = 年2位+月+日
    function refPicName() {
        if (!POD_CFG.images || POD_CFG.images.length === 0) return '';
        var s = '' + (POD_CFG.images[0].src || '');
        s = s.replace(/\\/g, '/');
        var p = s.split('/').pop();
        return p.replace(/\.[^.]+$/, '');
    }
    function refTplName() {
        var s = ('' + (POD_CFG.psd || '')).replace(/\\/g, '/');
        var p = s.split('/').pop();
        return p.replace(/\.[^.]+$/, '');
    }
    function refDate() {
        var d = new Date();
        var yy = ('0' + (d.getFullYear() % 100)).slice(-2);
        var mm = ('0' + (d.getMonth() + 1)).slice(-2);
        var dd = ('0' + d.getDate()).slice(-2);
        return yy + mm + dd;
    }
    function replaceRefs(s) {
        if (s == null) return '';
        var out = ('' + s).split('%素材%').join(refPicName());
        out = out.split('%模版%').join(refTplName());
        out = out.split('%日期%').join(refDate());
        return out;
    }

    // ============ 原版出图链（逐行对标 PsHelper.copylayToNewDoc/Select_HB/UngroupLayersEvent/crop_HB）============
    //  原版 ExportGroup=true 时：遍历 doc.layerSets 逐个「复制到新文档 → 全选 → 解组 → 裁切 → SaveAs JPEG q10」
    //  ★ 不是切换可见性整幅导出 —— 那是旧实现的简化版，产物尺寸/裁切/压缩全部不同。
    function copylayToNewDoc(docname) {
        var d = new ActionDescriptor(), r = new ActionReference();
        r.putClass(stringIDToTypeID('document'));
        d.putReference(stringIDToTypeID('null'), r);
        d.putString(stringIDToTypeID('name'), docname);
        var r2 = new ActionReference();
        r2.putEnumerated(stringIDToTypeID('layer'), stringIDToTypeID('ordinal'), stringIDToTypeID('targetEnum'));
        d.putReference(stringIDToTypeID('using'), r2);
        d.putInteger(stringIDToTypeID('version'), 5);
        executeAction(stringIDToTypeID('make'), d, DialogModes.NO);
    }
    function Select_HB() {
        var d = new ActionDescriptor(), r = new ActionReference();
        r.putProperty(stringIDToTypeID('channel'), stringIDToTypeID('selection'));
        d.putReference(stringIDToTypeID('null'), r);
        d.putEnumerated(stringIDToTypeID('to'), stringIDToTypeID('ordinal'), stringIDToTypeID('allEnum'));
        executeAction(stringIDToTypeID('set'), d, DialogModes.NO);
    }
    function UngroupLayersEvent() {
        var d = new ActionDescriptor(), r = new ActionReference();
        r.putEnumerated(stringIDToTypeID('layer'), stringIDToTypeID('ordinal'), stringIDToTypeID('targetEnum'));
        d.putReference(stringIDToTypeID('null'), r);
        executeAction(stringIDToTypeID('ungroupLayersEvent'), d, DialogModes.NO);
    }
    function crop_HB() {
        var d = new ActionDescriptor();
        d.putBoolean(stringIDToTypeID('delete'), true);
        executeAction(stringIDToTypeID('crop'), d, DialogModes.NO);
    }
    // 把一个顶层图层组按原版方式导出成一张图（复制到新文档，不动模板本身）
    function exportGroupToFile(groupLayer, file, fmt) {
        doc.activeLayer = groupLayer;
        copylayToNewDoc('' + groupLayer.name);
        var tmp = app.activeDocument;
        try {
            Select_HB();
            UngroupLayersEvent();
            crop_HB();
            exportDocFile(tmp, file, fmt);
        } catch (eg) { diag('EXPORT-GROUP-FAIL|' + groupLayer.name + '|' + (eg.message || eg)); }
        try { tmp.close(SaveOptions.DONOTSAVECHANGES); } catch (ec) { diag('EXPORT-CLOSE-FAIL|' + groupLayer.name); }
        try { app.activeDocument = doc; } catch (ea) { }
    }

    function exportDocFile(target, file, fmt) {
        var f = new File(file);
        var lower = ('' + fmt).toLowerCase();
        if (lower === 'jpg' || lower === 'jpeg') {
            var j = new JPEGSaveOptions();
            j.quality = 10;            // 原版 PsSave：GetJPEGSaveOptions 默认 quality=10
            j.embedColorProfile = true;
            target.saveAs(f, j, true, Extension.LOWERCASE);
        } else if (lower === 'tif' || lower === 'tiff') {
            var t = new TiffSaveOptions();
            t.imageCompression = TIFFEncoding.NONE;
            target.saveAs(f, t, true, Extension.LOWERCASE);
        } else {
            var p = new PNGSaveOptions();
            p.compression = 6;
            p.interlaced = false;
            target.saveAs(f, p, true, Extension.LOWERCASE);
        }
    }

    try {
        tick('准备');
        try { for (var p0 = 0; p0 < app.documents.length; p0++) preDocs.push(app.documents[p0]); } catch (ep0) { }
        prevDialogs = app.displayDialogs;
        app.displayDialogs = DialogModes.NO;
        try { prevUnits = app.preferences.rulerUnits; app.preferences.rulerUnits = Units.PIXELS; } catch (e0) { }

        var psdFile = new File(POD_CFG.psd);
        if (!psdFile.exists) { writeResult('ERR|模板不存在'); return 'ERR'; }

        // ★ 2026-10-30 老板拍板：**开模板副本**，原版模板（正本）永不触碰。
        //   正本只被读取拷贝一次，PS 打开的是副本；跑完（成功/失败）副本一律删掉。
        //   产物命名里的 %模版% 仍取正本文件名（refTplName 读 POD_CFG.psd），命名不受影响。
        //   副本落 %TEMP%\pod_tpl\<毫秒时间戳>\<模板文件名>，每单独立目录，互不踩。
        var workFile = psdFile;
        var workDir = null;
        try {
            workDir = new Folder(Folder.temp.fsName + '/pod_tpl');
            if (!workDir.exists) workDir.create();
            var jobDir = new Folder(workDir.fsName + '/' + (new Date()).getTime());
            if (!jobDir.exists) jobDir.create();
            var cpFile = new File(jobDir.fsName + '/' + psdFile.name);
            if (psdFile.copy(cpFile)) { workFile = cpFile; } else { diag('TPLCOPY-FAIL|copy=false|' + psdFile.fsName); }
        } catch (eCp) {
            diag('TPLCOPY-FAIL|' + ((eCp && eCp.message) ? eCp.message : ('' + eCp)));
            workFile = psdFile;   // 副本失败就退回开正本，宁可少一层保护也不能不出图
        }

        // 同一模板已被打开过就先关掉，避免拿到别人改过的状态（正本/副本都查）
        try {
            for (var k = app.documents.length - 1; k >= 0; k--) {
                var d0 = app.documents[k];
                if (d0.fullName && (d0.fullName.fsName === workFile.fsName || d0.fullName.fsName === psdFile.fsName)) {
                    app.activeDocument = d0;
                    d0.close(SaveOptions.DONOTSAVECHANGES);
                }
            }
        } catch (e2) { }

        tick('打开模板副本：' + workFile.name);
        doc = app.open(workFile);
        tick('已打开模板副本');

        for (var i = 0; i < POD_CFG.images.length; i++) {
            var op = POD_CFG.images[i];
            tick('替换素材 ' + (i + 1) + '/' + POD_CFG.images.length + '：' + op.layer);
            var lay = findLayer(doc, op.layer);
            // 原版 GetLays 找不到就是空数组，照常往下走（不换、不报错）。
            // 旧实现直接 throw 会让整单失败、一张都不出 —— 与原版行为不符。
            if (!lay) { diag('LAYER-MISSING|' + op.layer); continue; }
            if (lay.typename === 'LayerSet') throw new Error('目标是图层组而不是智能对象：' + op.layer);
            if (lay.kind !== LayerKind.SMARTOBJECT) throw new Error('图层不是智能对象：' + op.layer);
            var r = replaceSmart(lay, op);
            if (r !== 'ok') throw new Error('替换智能对象失败（' + op.layer + '）：' + r);
        }

        for (var j = 0; j < POD_CFG.texts.length; j++) {
            var tx = POD_CFG.texts[j];
            var tl = findLayer(doc, tx.layer);
            if (!tl) throw new Error('文字图层不存在：' + tx.layer);
            if (tl.kind !== LayerKind.TEXT) throw new Error('图层不是文字图层：' + tx.layer);
            tl.textItem.contents = tx.text;
            if (tx.font) { try { tl.textItem.font = tx.font; } catch (e3) { } }
            if (tx.size) { try { tl.textItem.size = UnitValue(tx.size, 'pt'); } catch (e4) { } }
            if (tx.color) { var col = hexToColor(tx.color); if (col) tl.textItem.color = col; }
        }

        var produced = [];
        var baseName = POD_CFG.outputs.length > 0 ? POD_CFG.outputs[0].name : null;
        // ---- split_groups：原版 ExportGroup 语义 = 逐个顶层图层组出图（一单多张）----
        //  原版：遍历 doc.layerSets，每组 copylayToNewDoc → 全选 → 解组 → 裁切 → JPEG q10
        //  命名：SaveName + '-' + 组名（组名里的 %素材% 换成首张原图基础名）
        //  ★ 不再按组名前缀 %素材% 过滤 —— 旧实现靠前缀匹配，11.psd 这种「1_L2T_SKU」
        //    命名的模板会整单只出一张，与原版「一单 16 张」直接不符（2026-10-30 实测确认）。
        if (POD_CFG.split_groups && baseName) {
            // baseName 已带扩展名（Normalize 补过）：拆成 名字 + 扩展名 再拼组后缀
            var bDot = ('' + baseName).lastIndexOf('.');
            var bExt = '';
            var bBase = '' + baseName;
            if (bDot > 0 && bDot >= bBase.length - 5) {
                bExt = bBase.substring(bDot);
                bBase = bBase.substring(0, bDot);
            }
            var grp = doc.layerSets;
            for (var m = 0; m < grp.length; m++) {
                var gname = '' + grp[m].name;
                tick('导出 ' + (m + 1) + '/' + grp.length + '：' + gname);
                var outNm2 = bBase + '-' + replaceRefs(gname) + bExt;
                exportGroupToFile(grp[m], outNm2, POD_CFG.fmt);
                produced.push(outNm2);
            }
            if (produced.length > 0) {
                writeResult('OK|' + produced.join('|'));
                return 'OK';
            }
            // 模板里没有任何顶层图层组 → 落回普通导出
        }
        if (POD_CFG.outputs.length > 0) {
            var tops = doc.layers;
            for (var m = 0; m < POD_CFG.outputs.length; m++) {
                var o = POD_CFG.outputs[m];
                tick('导出 ' + (m + 1) + '/' + POD_CFG.outputs.length + '：' + o.name);
                if (o.group) {
                    var hit = null;
                    for (var n = 0; n < tops.length; n++) { if (tops[n].name === o.group) { hit = tops[n]; break; } }
                    if (!hit) throw new Error('输出分组不存在：' + o.group);
                    exportGroupToFile(hit, o.name, POD_CFG.fmt);
                } else {
                    exportDocFile(doc, o.name, POD_CFG.fmt);
                }
                produced.push(o.name);
            }
        } else {
            throw new Error('没有指定输出文件名');
        }

        writeResult('OK|' + produced.join('|'));
        return 'OK';
    } catch (err) {
        var msg = err && err.message ? err.message : ('' + err);
        if (err && err.line) msg = msg + ' (line ' + err.line + ')';
        try { writeResult('ERR|' + msg); } catch (e5) { }
        return 'ERR';
    } finally {
        // ★ 智能对象替换会打开「内部文档」。收尾时先把本次新开的、不是模板本身的文档关掉，
        //   否则每跑一张就残留一个内部文档，最后表现为「读取图层数据出错」弹框。
        try {
            for (var k0 = app.documents.length - 1; k0 >= 0; k0--) {
                var dx0 = app.documents[k0];
                var isTpl = false;
                try { isTpl = dx0.fullName && (workFile.fsName === dx0.fullName.fsName || new File(POD_CFG.psd).fsName === dx0.fullName.fsName); } catch (ei) { }
                var isPre = false;
                for (var q0 = 0; q0 < preDocs.length; q0++) { try { if (preDocs[q0] == dx0) isPre = true; } catch (eq0) { } }
                if (!isTpl && !isPre) {
                    try { app.activeDocument = dx0; dx0.close(SaveOptions.DONOTSAVECHANGES); } catch (ej) { }
                }
            }
        } catch (ek) { }
        // 收尾关文档：先按对象关，失败再按文件名从 app.documents 里捞一遍。
        // 必须真的关掉 —— 残留文档会在 PS 里累积内存，最后表现为「读取图层数据出错」弹框。
        var closed = false;
        var why = '';
        try {
            if (doc) { app.activeDocument = doc; doc.close(SaveOptions.DONOTSAVECHANGES); closed = true; }
        } catch (e6) { why = (e6 && e6.message) ? e6.message : ('' + e6); }
        if (!closed) {
            try {
                for (var k2 = app.documents.length - 1; k2 >= 0; k2--) {
                    var dx = app.documents[k2];
                    if (dx.fullName && (dx.fullName.fsName === workFile.fsName || dx.fullName.fsName === new File(POD_CFG.psd).fsName)) {
                        app.activeDocument = dx;
                        dx.close(SaveOptions.DONOTSAVECHANGES);
                        closed = true;
                    }
                }
            } catch (e7) { if (!why) why = (e7 && e7.message) ? e7.message : ('' + e7); }
        }
        if (!closed) diag('CLOSE-FAIL|' + POD_CFG.psd + '|' + why);

        // ★ 模板副本清理：文档关掉后删副本（成功失败都删）。正本从头到尾只被读过一次。
        //   ① 副本还被 PS 占着（关闭失败）就不删，避免删出「文件正被使用」弹框；
        //   ② 目录一起删，%TEMP%\pod_tpl 不留垃圾。
        try {
            if (workFile && workFile.fsName !== psdFile.fsName) {
                var stillOpen = false;
                for (var kc = 0; kc < app.documents.length; kc++) {
                    try { if (app.documents[kc].fullName && app.documents[kc].fullName.fsName === workFile.fsName) stillOpen = true; } catch (ec0) { }
                }
                if (stillOpen) {
                    diag('TPLCOPY-KEEP|still open|' + workFile.fsName);
                } else {
                    if (!workFile.remove()) diag('TPLCOPY-DEL-FAIL|' + workFile.fsName);
                    try { var wd = workFile.parent; if (wd) wd.remove(); } catch (ec3) { }
                }
            }
        } catch (ec2) { diag('TPLCOPY-DEL-FAIL|' + ((ec2 && ec2.message) ? ec2.message : ('' + ec2))); }
        // ★ 2026-10-21（用户反馈内存爆）：每张跑完清 PS 缓存 —— 撤销/历史/剪贴板
        //   全部丢弃。文档关了但不清缓存，跑上百张内存照样堆爆。
        try { app.purge(PurgeTarget.ALLCACHES); } catch (e14) { diag('PURGE-FAIL|' + ((e14 && e14.message) ? e14.message : ('' + e14))); }
        try { if (prevDialogs !== null) app.displayDialogs = prevDialogs; } catch (e8) { }
        try { if (prevUnits !== null) app.preferences.rulerUnits = prevUnits; } catch (e9) { }
    }
})();
";

        public static string Build(RenderRequest req, string resultFilePath, string progressFilePath)
        {
            var head = new JObject
            {
                ["psd"] = req.Psd,
                ["fmt"] = req.Fmt,
                ["result"] = resultFilePath,
                ["progress"] = progressFilePath,
                ["diag"] = progressFilePath + ".diag",
                ["split_groups"] = req.SplitGroups
            };
            var imgs = new JArray();
            foreach (var im in req.ImageOps)
            {
                imgs.Add(new JObject
                {
                    ["layer"] = im.Layer,
                    ["src"] = im.Src,
                    // 老版等价：两个参数都可选，空则 fit 默认拉伸铺满(Scale=1) / anchor 默认正中(5)
                    ["fit"] = string.IsNullOrEmpty(im.Fit) ? "fill" : im.Fit,
                    ["anchor"] = string.IsNullOrEmpty(im.Anchor) ? "center" : im.Anchor,
                    ["border"] = im.Border,
                    ["angle"] = im.Angle
                });
            }
            head["images"] = imgs;
            var texts = new JArray();
            foreach (var t in req.TextOps)
            {
                var o = new JObject
                {
                    ["layer"] = t.Layer,
                    ["text"] = t.Text ?? ""
                };
                if (!string.IsNullOrEmpty(t.Font)) o["font"] = t.Font;
                if (t.Size > 0) o["size"] = t.Size;
                if (!string.IsNullOrEmpty(t.Color)) o["color"] = t.Color;
                texts.Add(o);
            }
            head["texts"] = texts;
            var outs = new JArray();
            if (req.Outputs != null)
            {
                foreach (var o in req.Outputs)
                {
                    outs.Add(new JObject { ["group"] = o.Group, ["name"] = o.Name });
                }
            }
            head["outputs"] = outs;

            var cfgJson = head.ToString(Formatting.None);
            // ★ JSON 字符串里的 U+2028 / U+2029 在旧的 ES 解析器里会被当成行终止符，
            //   把拼出来的脚本静默截断，PS 跑完不报错也不出图，所以必须转义。
            cfgJson = cfgJson.Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029");
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("// TalvoNo render script (generated, do not edit)");
            sb.AppendLine("var POD_CFG = " + cfgJson + ";");
            sb.AppendLine(Body);
            return sb.ToString();
        }
    }
}
