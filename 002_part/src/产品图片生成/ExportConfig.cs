/*
 * Describes one template export: the template path, passed through WELNEREXPathFix.FixUnc, the
 * save name and folder, and two replacement lists. One list maps text layer names to replacement
 * text and the other maps picture layer names to replacement picture paths. Each constructor
 * starts from the same defaults (ExportGroup true, PictureDirectory null, SaveFormat 0, empty
 * lists). It then fills the lists from a different input shape: a single pair, two dictionaries,
 * an ImageEntry's layer-name list sharing one picture, or an ImageEntry with a dictionary. The
 * object only holds settings, which a consumer reads after construction.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace 产品图片生成 {
    public class ExportConfig {
        private bool exgroup;
        private string mrbmlj;
        private int ida;
        private string mc;
        private string tccmlj;
        private int bclx;
        private string bcwz;
        private string mblj;
        private List<TxtRepLay> txtlist;
        private List<PicturetRepLay> pictlist;
        /// <summary>
        /// Leaves Template, SaveName and SaveDirectory null and ID at 0, so a caller must set them
        /// through the properties. The lists are created empty so items can be added directly.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ExportConfig() {
            this.ExportGroup = true;
            this.PictureDirectory = null;
            this.SaveFormat = 0;
            this.TxtRepLay = new System.Collections.Generic.List<TxtRepLay>();
            this.PicturetRepLay = new System.Collections.Generic.List<PicturetRepLay>();
        }
        /// <summary>
        /// Produces exactly one text replacement (layer thwbbq gets text thnr) and one picture
        /// replacement (layer tcmc gets file talj). ID is set to 66, as in every parameterized
        /// constructor.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ExportConfig(string mblj, string tcmc, string talj, string mc, string thwbbq, string thnr, string savept) {
            this.ExportGroup = true;
            this.PictureDirectory = null;
            this.SaveFormat = 0;
            this.TxtRepLay = new System.Collections.Generic.List<TxtRepLay>();
            this.PicturetRepLay = new System.Collections.Generic.List<PicturetRepLay>();
            this.ID = 66;
            this.SaveName = mc;
            this.SaveDirectory = savept;
            // The template path is passed through FixUnc before it is stored, while SaveName and
            // SaveDirectory are kept exactly as given.
            this.Template = WELNEREXPathFix.FixUnc(mblj);

            TxtRepLay txtRepLay = new TxtRepLay();
            txtRepLay.LayName = thwbbq;
            txtRepLay.ReplaceText = thnr;

            PicturetRepLay picturetRepLay = new PicturetRepLay();
            picturetRepLay.LayName = tcmc;
            picturetRepLay.ReplacePicture = talj;

            this.TxtRepLay.Add(txtRepLay);
            this.PicturetRepLay.Add(picturetRepLay);
        }
        /// <summary>
        /// Each dictionary entry becomes one replacement item, with the key as layer name and the
        /// value as replacement, in the dictionary's enumeration order. Dictionary keys are unique,
        /// so no layer name repeats within a list. A null dictionary throws when its Keys are read.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ExportConfig(string mblj, Dictionary<string, string> tccslist, string mc, Dictionary<string, string> bqcslist, string savept) {
            this.ExportGroup = true;
            this.PictureDirectory = null;
            this.SaveFormat = 0;
            this.TxtRepLay = new System.Collections.Generic.List<TxtRepLay>();
            this.PicturetRepLay = new System.Collections.Generic.List<PicturetRepLay>();
            this.ID = 66;
            this.SaveName = mc;
            this.SaveDirectory = savept;
            this.Template = WELNEREXPathFix.FixUnc(mblj);
            //循环标签
            foreach (string key in bqcslist.Keys) {
                TxtRepLay txtRepLay = new TxtRepLay();
                txtRepLay.LayName = key;
                txtRepLay.ReplaceText = bqcslist[key];
                //加入文字替换项
                this.TxtRepLay.Add(txtRepLay);
            }
            foreach (string key in tccslist.Keys) {
                PicturetRepLay picturetRepLay = new PicturetRepLay();
                picturetRepLay.LayName = key;
                picturetRepLay.ReplacePicture = tccslist[key];
                //加入图片替换项
                this.PicturetRepLay.Add(picturetRepLay);
            }
        }
        /// <summary>
        /// Replaces every layer name listed in xx.mbxq.tathlist with the same picture tppt and adds
        /// no text replacements. For a list of three names, the picture list gets three items that
        /// all point at tppt.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ExportConfig(ImageEntry xx, string qz,string tppt,  Dictionary<string, string> tccslist, string savept) {
            this.ExportGroup = true;
            this.PictureDirectory = null;
            this.SaveFormat = 0;
            this.TxtRepLay = new System.Collections.Generic.List<TxtRepLay>();
            this.PicturetRepLay = new System.Collections.Generic.List<PicturetRepLay>();
            this.ID = 66;
            this.SaveName = qz;
            this.SaveDirectory = savept;
            // Needs xx.mbwj.File to be set, because its FullName becomes the template path.
            this.Template = WELNEREXPathFix.FixUnc(xx.mbwj.File.FullName);
            // Overrides the SaveFormat of 0 set a few lines above. Both ImageEntry-based
            // constructors save with format 1, while the other constructors keep 0.
            this.SaveFormat = 1;
            //循环替换图标签
            foreach (string key in xx.mbxq.tathlist) {
                PicturetRepLay picturetRepLay = new PicturetRepLay();
                picturetRepLay.LayName = key;
                picturetRepLay.ReplacePicture = tppt;
                //加入图片替换项
                this.PicturetRepLay.Add(picturetRepLay);
            }
        }
        /// <summary>
        /// Like the two-dictionary constructor, but it takes the template from the ImageEntry,
        /// saves with format 1 and adds no text replacements. Each key and value of tccslist
        /// becomes one picture replacement.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ExportConfig(ImageEntry xx, string qz, Dictionary<string, string> tccslist, string savept) {
            this.ExportGroup = true;
            this.PictureDirectory = null;
            this.SaveFormat = 0;
            this.TxtRepLay = new System.Collections.Generic.List<TxtRepLay>();
            this.PicturetRepLay = new System.Collections.Generic.List<PicturetRepLay>();
            this.ID = 66;
            this.SaveName = qz;
            this.SaveDirectory = savept;
            this.Template = WELNEREXPathFix.FixUnc(xx.mbwj.File.FullName);
            this.SaveFormat = 1;
            //循环替换图标签
            foreach(string key in  tccslist.Keys) {
                PicturetRepLay picturetRepLay = new PicturetRepLay();
                picturetRepLay.LayName = key;
                picturetRepLay.ReplacePicture =  tccslist[key];
                //加入图片替换项
                this.PicturetRepLay.Add(picturetRepLay);
            }
        }

        public bool ExportGroup {
            get {
                return this.exgroup;
            }

            set {
                this.exgroup = value;
            }
        }

        /// <summary>
        /// No constructor here sets this, so it stays null unless assigned.
        /// </summary>
        public string TemplateDirectory {
            get {
                return this.mrbmlj;
            }

            set {
                this.mrbmlj = value;
            }
        }

        public int ID {
            get {
                return this.ida;
            }

            set {
                this.ida = value;
            }
        }

        public string SaveName {
            get {
                return this.mc;
            }

            set {
                this.mc = value;
            }
        }

        public string PictureDirectory {
            get {
                return this.tccmlj;
            }

            set {
                this.tccmlj = value;
            }
        }

        public int SaveFormat {
            get {
                return this.bclx;
            }

            set {
                this.bclx = value;
            }
        }

        public string SaveDirectory {
            get {
                return this.bcwz;
            }

            set {
                this.bcwz = value;
            }
        }

        public string Template {
            get {
                return this.mblj;
            }

            set {
                this.mblj = value;
            }
        }

        public List<TxtRepLay> TxtRepLay {
            get {
                return this.txtlist;
            }

            set {
                this.txtlist = value;
            }
        }

        public List<PicturetRepLay> PicturetRepLay {
            get {
                return this.pictlist;
            }

            set {
                this.pictlist = value;
            }
        }
    }
}
