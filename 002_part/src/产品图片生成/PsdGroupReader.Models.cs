/*
 * Plain data holders filled by PsdGroupReader. PsdLayer is one layer record or, after tree
 * assembly, a group node whose Children hold its layers. PsdMeta carries header fields and any
 * read error, and GroupPlaceholder holds the parts split out of a group name.
 */
using System;
using System.Collections.Generic;

namespace 产品图片生成
{
    /// <summary>PSD 图层信息(不依赖 Photoshop 引擎)。</summary>
    public class PsdLayer
    {
        public string Name = "";
        public int Kind = 1; // 1=普通 2=文本 17=智能对象 -1=组
        /// <summary>
        /// Bounds copied unchanged from the layer record; a group node takes them from its folder
        /// record.
        /// </summary>
        public int Left, Top, Right, Bottom;
        public bool Visible = true;
        public int SdType; // Section Divider 0/1/2/3
        public bool HasMask;
        public int Index; // 1 起
        public List<string> Keys = new List<string>();
        public List<PsdLayer> Children = new List<PsdLayer>();

        public bool IsGroup { get { return Kind == -1; } }
        public bool IsSmartObject { get { return Kind == 17; } }
        public bool IsText { get { return Kind == 2; } }
        public string KindName
        {
            get
            {
                switch (Kind)
                {
                    case -1: return "组";
                    case 17: return "智能";
                    case 2: return "文本";
                    default: return "图层";
                }
            }
        }

        public override string ToString()
        {
            return "第" + Index + "层 " + KindName + " [" + Name + "]";
        }
    }

    /// <summary>PSD 文件级元信息。</summary>
    public class PsdMeta
    {
        public int Width;
        public int Height;
        public int Depth;
        public int Channels;
        public int ColorMode;
        public int Version; // 1 = PSD, 2 = PSB
        public int LayerCount;
        public string Error = "";

        /// <summary>
        /// An empty Error means success, so a file with zero layers still reports Ok.
        /// </summary>
        public bool Ok { get { return Error.Length == 0; } }
    }

    /// <summary>
    /// 组图层命名占位符解析结果:原始名称、剥掉的前缀、槽位名、桶名。
    /// </summary>
    public class GroupPlaceholder
    {
        public string Raw = "";
        public string Placeholder = "";
        public string Slot = "";
        public string Bucket = "";
        /// <summary>
        /// True only when a prefix was stripped from the name; Placeholder then holds that prefix.
        /// </summary>
        public bool HasPct;
    }
}
