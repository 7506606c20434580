/*
 * Turns one product image into a single-line title through a remote job. The image is scaled or
 * re-encoded into a temp file, uploaded with retries and a reachability probe, and submitted as a
 * job whose result is polled with progress callbacks. RunOne drives the steps in order, extracts
 * the first message content and flattens it, then hands it to an optional save callback. A history
 * record opened before submission is closed as success or failure at each exit. RunOne catches
 * every failure and reports it in AiTitleRunResult instead of throwing; its finally block removes
 * the uploaded remote image unless Ok and always deletes the temp file.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace 产品图片生成
{
    // ====================== 结果与阶段 ======================
    public class AiTitleRunResult
    {
        /// <summary>
        /// Set true only after a non-empty title is found and, when onSave is given, saved; the
        /// finally block in RunOne reads it to decide whether to delete the uploaded image.
        /// </summary>
        public bool Ok;
        /// <summary>
        /// True only for the four job-exception codes listed in RunOne's typed catch; any other
        /// failure leaves it false with only Error filled.
        /// </summary>
        public bool Canceled;
        public string Title = "";
        public string Error = "";
        public long JobId;
        /// <summary>
        /// Last elapsed-seconds value from WaitJob's progress; it stays 0 when onStage is null,
        /// because the progress lambda returns before assigning it.
        /// </summary>
        public int Seconds;
        public long DraftId;          // 历史记录 id
        /// <summary>
        /// Saved is true only when onSave was supplied and returned an empty string; on a save
        /// failure SaveError and Error hold the same text and Title is still filled.
        /// </summary>
        public bool Saved;
        public string SaveError = "";
    }

    /// <summary>进度回调载荷：ServerState = -1 表示仅本地阶段。</summary>
    public class AiTitleStage
    {
        /// <summary>
        /// Holds one of RunOne's fixed local phrases, or "等待结果" during polling, when Seconds, JobId
        /// and ServerState are also filled.
        /// </summary>
        public string Stage = "";
        public int Seconds;
        public long JobId;
        public int ServerState = -1;
    }

    // ====================== 主管线 ======================
    public static class AiTitlePipeline
    {
        /// <summary>
        /// 完整流程（后台线程调用，不碰 UI）：
        ///   1) 压缩到临时目录
        ///   2) 上传图片
        ///   3) 提交 Agent 任务（SubmitThenRun）
        ///   4) 等待任务结果（进度回调带秒数）
        ///   5) 取出纯文本标题
        ///   6) onSave 保存
        ///   7) 记积分/历史
        /// canceled 委托返回 true 时中止等待。
        /// </summary>
        public static AiTitleRunResult RunOne(string imgPath, string brief, long projectId,
                                              Func<bool> canceled, Action<AiTitleStage> onStage,
                                              string patternNo = null,
                                              Func<string, string> onSave = null)
        {
            // This one object is returned on every path, so a failed result can still carry JobId,
            // DraftId or Title from the steps that did succeed.
            var r = new AiTitleRunResult();
            // Declared outside the try so the finally block can clean up whatever was created
            // before a later step threw.
            string tempPath = null, uploadedName = null;
            try
            {
                // Stops before any file or network work; the same Uid is passed to every later
                // call.
                if (ApiSession.Uid <= 0) { r.Error = AiJobClient.AI_NOLOGIN; return r; }

                Fire(onStage, "图片入队中");
                string err;
                tempPath = ScaleToTemp(imgPath, AiProjects.Img(AiJobClient.T_TITLE), out err);
                if (tempPath == null) { r.Error = err; return r; }

                // 上传
                Fire(onStage, "上传图片到 tff-car");
                // uploadedName is set only when an upload succeeds and its probe passes, which is
                // what lets the finally block drop exactly that remote file.
                string imgUrl = UploadImage(tempPath, ApiSession.Uid, (int)projectId, out uploadedName);
                if (string.IsNullOrEmpty(imgUrl)) { r.Error = "上传图片失败"; return r; }

                // 先在 AIHistory 插一条「进行中」记录，便于任何一步失败都有可定位记录
                long draftId = 0;
                // A failing BeginTask is swallowed and leaves draftId at 0; every later history
                // update guarded by draftId > 0 is then skipped.
                try { AIHistory.BeginTask(ApiSession.Uid, AiJobClient.T_TITLE, brief, null,
                                          patternNo ?? "", "", out draftId); } catch { }
                r.DraftId = draftId;

                // 提交后台任务
                string result;
                try
                {
                    Fire(onStage, "服务器生成中…");
                    // SubmitThenRun and WaitJob may throw; the surrounding catch records the
                    // failure in history first, then rethrows.
                    long jid = AiJobClient.SubmitThenRun(ApiSession.Uid, AiJobClient.T_TITLE, brief,
                                                       imgUrl, "", projectId);
                    r.JobId = jid;
                    try { if (draftId > 0) AIHistory.AttachJobId(draftId, jid); } catch { }

                    Fire(onStage, "等待结果");
                    // 等待任务完成；canceled 为真时中止，进度回调带已等待秒数与服务端状态
                    result = AiJobClient.WaitJob(ApiSession.Uid, jid, canceled,
                        (secs, j, state) =>
                        {
                            // Skipping here also skips the r.Seconds update below.
                            if (onStage == null) return;
                            var st = new AiTitleStage { Stage = "等待结果", Seconds = secs, JobId = j, ServerState = state };
                            r.Seconds = secs;
                            // Callback exceptions are swallowed so a failing UI handler cannot
                            // abort the wait.
                            try { onStage(st); } catch { }
                        });
                }
                catch (Exception ex)
                {
                    try { AiJobClient.HistoryFail(draftId, ex); } catch { }
                    // A bare throw keeps the original exception type, so a WELNEREXAiJobException
                    // still reaches the typed catch below.
                    throw;
                }

                // 从任务结果中提取标题
                string titleRaw = ExtractContent(result);
                // ExtractContent returns "" on any parse problem and CleanOneLine returns "" for
                // blank text, so a malformed result and an empty answer both end in the branch
                // below with step code 5.
                string title = CleanOneLine(titleRaw);
                if (title.Length == 0)
                {
                    try { if (draftId > 0) AIHistory.FinishFail(draftId, 5, "标题解析失败", "未找到标题文本"); } catch { }
                    r.Error = "未找到标题文本"; return r;
                }

                // onSave：返回非空即为保存失败的信息
                if (onSave != null)
                {
                    string saveErr = null;
                    // A thrown exception is treated like a returned message, so both become a save
                    // failure recorded with step code 7, and Ok stays false.
                    try { saveErr = onSave(title); } catch (Exception exs) { saveErr = exs.Message; }
                    if (!string.IsNullOrEmpty(saveErr))
                    {
                        try { if (draftId > 0) AIHistory.FinishFail(draftId, 7, "落库失败", "写入产品资料失败：" + saveErr); } catch { }
                        r.Title = title; r.SaveError = "写入产品资料失败：" + saveErr; r.Error = r.SaveError;
                        return r;
                    }
                    r.Saved = true;
                }

                // 成功记录（AIHistory.FinishOk）
                double pts = 0; try { pts = AiProjects.Get(AiJobClient.T_TITLE).Points; } catch { }
                try { if (draftId > 0) AIHistory.FinishOk(draftId, title, pts > 0 ? pts : 0); } catch { }
                Fire(onStage, "已完成");
                r.Ok = true; r.Title = title;
                return r;
            }
            catch (AiJobClient.WELNEREXAiJobException tce)
            {
                // Only these four codes count as a cancel; the message still goes through
                // HumanErr.
                r.Canceled = (tce.Err == AiJobClient.AI_CANCEL
                              || tce.Err == AiJobClient.AI_TAKEOVER
                              || tce.Err == AiJobClient.AI_NOT_CUR
                              || tce.Err == AiJobClient.AI_GONE);
                r.Error = AiJobClient.HumanErr(tce.Err);
                return r;
            }
            catch (Exception ex)
            {
                // Generic failures, including the upload exception after three attempts, surface
                // only as the message text.
                r.Error = ex.Message;
                return r;
            }
            finally
            {
                // 未成功则删掉远端孤儿图；本地临时文件一定清理
                if (!r.Ok && !string.IsNullOrEmpty(uploadedName))
                    try { AiJobClient.DropImage(ApiSession.Uid, uploadedName); } catch { }
                // The temp file is deleted on success too, since only the uploaded URL is used
                // once the upload is done.
                if (tempPath != null) try { File.Delete(tempPath); } catch { }
            }
        }

        /// <summary>报告本地阶段（只带阶段文字）</summary>
        private static void Fire(Action<AiTitleStage> cb, string stage)
        {
            if (cb == null) return;
            // Local stages carry only text: JobId and Seconds stay 0 and ServerState stays -1.
            try { cb(new AiTitleStage { Stage = stage }); } catch { }
        }

        // ====================== 步骤1：压缩 =======================
        /// <summary>
        /// 按配置（模式/宽度/DPI/质量/上限）把图片写到临时目录；
        /// 不允许再压且尺寸未变时原图直出。
        /// </summary>
        /// <returns>压缩后的临时文件绝对路径；失败返回 null 且 err 给提示</returns>
        public static string ScaleToTemp(string srcPath, AiProjects.ImgConf c, out string err)
        {
            err = "";
            if (string.IsNullOrEmpty(srcPath) || !File.Exists(srcPath)) { err = "图片不存在"; return null; }
            string ext = Path.GetExtension(srcPath).ToLowerInvariant();
            // Any other extension is re-encoded as JPEG, e.g. a .bmp source yields a .jpg temp
            // file; .jpeg keeps its own extension.
            if (ext != ".jpg" && ext != ".jpeg" && ext != ".png") ext = ".jpg";
            bool wantPng = (ext == ".png");

            // A GUID name keeps concurrent calls from overwriting each other's output.
            string outPath = Path.Combine(AiProjects.TempDir, Guid.NewGuid().ToString("N") + ext);
            try
            {
                Directory.CreateDirectory(AiProjects.TempDir);
                // 用文件流装载（Image.FromFile 会把源文件长期锁着，最后写临时文件会撞上「文件正在被另一进程使用」）
                using (var fs = new FileStream(srcPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (Image src = Image.FromStream(fs))
                {
                    int sw = src.Width, sh = src.Height;
                    // 目标尺寸（默认原尺寸；4K 模式按配置宽度等比缩放）
                    int tw = sw, th = sh;
                    // Example: a 3000x2000 source with Width 1500 gives 1500x1000; with Width 4000
                    // and Upscale off it stays 3000x2000. Math.Max keeps the height at least 1 for
                    // very wide images.
                    if (c.Mode == AiProjects.MODE_W4K && c.Width > 0)
                    {
                        tw = c.Width;
                        th = Math.Max(1, (int)Math.Round((double)sh * c.Width / sw));
                        if (tw > sw && !c.Upscale) { tw = sw; th = sh; }   // 不允许放大
                    }
                    using (var bmp = new Bitmap(tw, th))
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        g.DrawImage(src, 0, 0, tw, th);
                        // The DPI applies only to re-encoded output; the copy paths keep the
                        // source file's own metadata.
                        if (c.Dpi > 0) bmp.SetResolution(c.Dpi, c.Dpi);

                        bool skipRecompress = (c.AllowRecompress == 0);
                        bool changedGeom = (tw != sw || th != sh);

                        // 不允许再压 + 未改尺寸 + 非 PNG → 直接复制源文件（保留原 DPI/原图一丝不改）
                        if (skipRecompress && !changedGeom && !wantPng)
                        {
                            // The copied source is returned without comparing its size to
                            // MaxBytes.
                            File.Copy(srcPath, outPath, true);
                            AppGuard.Note("[AiImg配置·" + c.Project + "] 原图直出（" + Path.GetFileName(srcPath) + " " + new FileInfo(srcPath).Length + "B）");
                            return outPath;
                        }

                        // PNG 输出：超过上限即失败
                        if (wantPng)
                        {
                            // PNG has no quality setting, so there is a single save and then a
                            // pass or fail; PNG sources are never copied through, even when
                            // recompression is off.
                            bmp.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
                            if (new FileInfo(outPath).Length <= c.MaxBytes) return outPath;
                            try { File.Delete(outPath); } catch { }
                            err = "PNG 压缩后仍超限（" + (c.MaxBytes / 1024) + "KB）";
                            return null;
                        }

                        // JPG 输出：质量迭代（按配置 Quality 起，默认 85；超限每次降 5，最低 60）
                        System.Drawing.Imaging.ImageCodecInfo jpgEncoder = null;
                        foreach (var codec in System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders())
                            if (codec.MimeType == "image/jpeg") { jpgEncoder = codec; break; }
                        if (jpgEncoder == null) { err = "未找到 JPG 编码器"; return null; }

                        // Example with Quality 0: saves at 85, 80, 75, 70, 65 and 60, which is six
                        // tries, then fails. A start of 62 tries 62 and then 57 before failing,
                        // because the floor check runs before subtracting.
                        int q = c.Quality > 0 ? c.Quality : 85;
                        while (true)
                        {
                            var ep = new System.Drawing.Imaging.EncoderParameters(1);
                            ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)q);
                            bmp.Save(outPath, jpgEncoder, ep);
                            if (new FileInfo(outPath).Length <= c.MaxBytes) break;
                            // With recompression off, a resized image that is over the limit at
                            // the first quality falls back to the unscaled source file, so the
                            // configured width is then ignored.
                            if (skipRecompress)
                            {
                                try { File.Delete(outPath); } catch { }
                                File.Copy(srcPath, outPath, true);
                                AppGuard.Note("[AiImg配置·" + c.Project + "] 原图直出（" + Path.GetFileName(srcPath) + " " + new FileInfo(srcPath).Length + "B）");
                                return outPath;
                            }
                            if (q <= 60) { err = "压缩后仍超限（" + (c.MaxBytes / 1024) + "KB）"; try { File.Delete(outPath); } catch { } return null; }
                            q -= 5;
                            // The oversized file is removed before the next save at the lower
                            // quality.
                            try { File.Delete(outPath); } catch { }
                        }
                    }
                }
                // Reached only through the break, when a JPEG save fits within MaxBytes.
                return outPath;
            }
            catch (Exception ex)
            {
                // Removes any partial output so a failure leaves nothing in TempDir.
                try { if (File.Exists(outPath)) File.Delete(outPath); } catch { }
                err = "压缩失败：" + ex.Message;
                return null;
            }
        }

        // ====================== 步骤2：上传图片（multipart）=======================
        /// <summary>
        /// 上传图片，最多重试 3 次；每次上传后探测访问 URL 是否真实可访问，
        /// 失败则删除本次的远端文件。
        /// </summary>
        /// <returns>访问 URL，供 imgUrl 使用；同时 fileName 给出远端文件名（失败删用）</returns>
        public static string UploadImage(string localPath, long uid, int projectId, out string fileName)
        {
            fileName = "";
            long localSize = 0;
            // If the size can't be read it stays 0, which makes ProbeUrl skip the length
            // comparison.
            try { localSize = new FileInfo(localPath).Length; } catch { }

            Exception lastEx = null;
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                // Waits 1 s before the second attempt and 2 s before the third; there are three
                // attempts in all.
                if (attempt > 1) Thread.Sleep(1000 * (attempt - 1));
                string remoteFile = null;
                try
                {
                    string accessUrl = DoUploadMultipart(localPath, uid, projectId, out remoteFile);
                    if (string.IsNullOrEmpty(accessUrl) || string.IsNullOrEmpty(remoteFile))
                        throw new Exception("上传图片失败");
                    // 上传后探测 URL 是否可访问
                    if (!ProbeUrl(accessUrl, localSize))
                        throw new Exception(AiJobClient.AI_IMG_PROBE_FAIL);
                    fileName = remoteFile;
                    return accessUrl;
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                    // The remote file from a failed attempt, for example one whose probe failed,
                    // is deleted, so only the accepted upload remains.
                    if (!string.IsNullOrEmpty(remoteFile)) { try { AiJobClient.DropImage(uid, remoteFile); } catch { } }
                    continue;
                }
            }
            // This method never returns an empty URL: it either returns a probed URL or throws
            // with the last attempt's message.
            throw new Exception("图片上传失败（" + (lastEx != null ? lastEx.Message : "未知") + ""+"）");
        }

        /// <summary>实际 multipart 上传；返回 access_url，out 给出远端文件名。</summary>
        private static string DoUploadMultipart(string localPath, long uid, int projectId, out string remoteFile)
        {
            remoteFile = "";
            string sig = AiJobClient.Sig(uid, AiJobClient.AI_IMGPROJ_TITLE);

            // A random GUID in the boundary makes a clash with the file's bytes unlikely.
            string boundary = "----WELNEREXAiBD" + Guid.NewGuid().ToString("N");
            var req = (HttpWebRequest)WebRequest.Create(AiJobClient.API + AiJobClient.AI_PATH_IMGUP);
            req.Method = "POST";
            req.ContentType = "multipart/form-data; boundary=" + boundary;
            req.Timeout = 60000; req.ReadWriteTimeout = 120000; req.KeepAlive = false;
            req.UserAgent = AiJobClient.AI_UA;

            byte[] fileData = File.ReadAllBytes(localPath);
            // Parts in order are uid, sig, project_id (only when above 0), then the file, whose
            // filename is just the extension, e.g. ".jpg".
            string head =
                "--" + boundary + "\r\nContent-Disposition: form-data; name=\"uid\"\r\n\r\n" + uid + "\r\n" +
                "--" + boundary + "\r\nContent-Disposition: form-data; name=\"sig\"\r\n\r\n" + sig + "\r\n" +
                (projectId > 0 ? "--" + boundary + "\r\nContent-Disposition: form-data; name=\"project_id\"\r\n\r\n" + projectId + "\r\n" : "") +
                "--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + Path.GetExtension(localPath) + "\"\r\n" +
                "Content-Type: application/octet-stream\r\n\r\n";
            string tail = "\r\n--" + boundary + "--\r\n";
            byte[] headData = Encoding.UTF8.GetBytes(head);
            byte[] tailData = Encoding.UTF8.GetBytes(tail);

            // The length must equal the exact byte count of the three writes below, so any change
            // to head or tail has to keep it computed from the encoded arrays rather than the
            // strings.
            req.ContentLength = headData.Length + fileData.Length + tailData.Length;
            using (var rs = req.GetRequestStream()) { rs.Write(headData, 0, headData.Length); rs.Write(fileData, 0, fileData.Length); rs.Write(tailData, 0, tailData.Length); }

            string resp;
            using (var rs = (HttpWebResponse)req.GetResponse())
            using (var sr = new StreamReader(rs.GetResponseStream(), Encoding.UTF8)) resp = sr.ReadToEnd();

            JObject o = JObject.Parse(resp ?? "");
            // A missing or non-1 code counts as failure; the message falls back to the raw
            // response text.
            if ((int?)o[AiJobClient.T_MSG_CODE] != 1) throw new Exception("picUpload 失败：" + ((string)o[AiJobClient.T_MSG] ?? resp ?? ""));
            // access_url 为可直接使用的访问地址，remote_file 为远端文件名
            string acc = (string)o["access_url"] ?? "";
            string rf = (string)o["remote_file"] ?? "";
            // remoteFile is the name later passed to DropImage when the probe or the whole run
            // fails.
            remoteFile = rf;
            return acc;
        }

        /// <summary>
        /// 上传后必须真的能访问：返回 200（且长度与本地一致或未给长度）才算成功。
        /// </summary>
        private static bool ProbeUrl(string url, long expectedSize)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                // GetResponse throws for error statuses such as 404, and the catch below turns
                // that into false.
                req.Method = AiJobClient.AI_PROBE_METHOD;
                req.Timeout = 15000; req.ReadWriteTimeout = 15000;
                req.KeepAlive = false; req.UserAgent = AiJobClient.AI_UA;
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    if (resp.StatusCode != HttpStatusCode.OK) return false;
                    long len = resp.ContentLength;
                    // Example: with expectedSize 52000, a reply length of 52000 passes and 51999
                    // fails; an unknown local size (0) passes any length.
                    if (len < 0) return true;                 // 未给 Content-Length 也算活着
                    return expectedSize <= 0 || len == expectedSize;
                }
            }
            catch { return false; }
        }

        // ====================== 步骤4 取结果 ======================
        /// <summary>从任务结果 JSON 中取出首条消息的内容。</summary>
        public static string ExtractContent(string arkJson)
        {
            try
            {
                JObject o = JObject.Parse(arkJson ?? "");
                // WaitJob wraps the server's answer as a string under "result": read that first.
                if (o["result"] != null && o["result"].Type == JTokenType.String) o = JObject.Parse((string)o["result"]);
                // Example: an object whose T_MSG_P array begins with {"message":{"content":"X"}}
                // yields "X"; an empty array or a missing message yields "".
                if (o[AiJobClient.T_MSG_P] is JArray arr && arr.Count > 0 && arr[0]["message"] != null)
                    return (string)arr[0]["message"]["content"] ?? "";
            }
            catch { }
            return "";
        }

        /// <summary>把标题整理为单行（替换换行并合并空白）</summary>
        public static string CleanOneLine(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // Replaces the literal two-character \n sequence, the "&lng;" token and real newlines
            // with spaces; the regex then collapses tabs, \r and runs of spaces. Example: "A\\nB
            // \r\nC" becomes "A B C".
            string t = raw.Replace("\\n", " ").Replace("&lng;", " ").Replace("\n", " ");
            t = Regex.Replace(t.Trim(), @"\s+", " ");
            return t.Trim();
        }
    }
}
