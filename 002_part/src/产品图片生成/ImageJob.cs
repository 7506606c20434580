/*
 * Holds the data for one image-generation job and its attachments, without any logic of its own.
 * ImageJob groups the file name, batch settings, template, template ImageEntry, message and a list
 * of AttachmentInfo items. AttachmentInfo pairs a FileInfo with a display name, a target name and
 * a series. A new ImageJob starts enabled with an empty attachment list.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace 产品图片生成 {
    public class ImageJob {
        private string qzmc;
        private BatchConfig mbxx;
        private string bx;
        private TaskBatch mb;
        private string bcmc;
        private ImageEntry mbwj;
        private bool sfsc;
        private string msg;
        private List<AttachmentInfo> fjlist;
        public string FileName {
            get {
                return this.qzmc;
            }

            set {
                this.qzmc = value;
            }
        }

        public BatchConfig MetaInfo {
            get {
                return this.mbxx;
            }

            set {
                this.mbxx = value;
            }
        }

        public string Note {
            get {
                return this.bx;
            }

            set {
                this.bx = value;
            }
        }

        public TaskBatch Template {
            get {
                return this.mb;
            }

            set {
                this.mb = value;
            }
        }

        public string ImageName {
            get {
                return this.bcmc;
            }

            set {
                this.bcmc = value;
            }
        }

        public ImageEntry TemplateSource {
            get {
                return this.mbwj;
            }

            set {
                this.mbwj = value;
            }
        }

        /// <summary>
        /// Backed by sfsc, which the constructor sets to true, so a new job is enabled until a
        /// caller turns it off.
        /// </summary>
        public bool IsEnabled {
            get {
                return this.sfsc;
            }

            set {
                this.sfsc = value;
            }
        }

        public string Message {
            get {
                return this.msg;
            }

            set {
                this.msg = value;
            }
        }

        /// <summary>Category, product and pattern number the job's scene pictures are looked up by.</summary>
        public string cplb { get; set; }
        public string cpmc { get; set; }
        public string tah { get; set; }

        /// <summary>
        /// The constructor creates this list empty, so callers can add attachments without a null
        /// check. Assigning null through the setter removes that guarantee.
        /// </summary>
        public List<AttachmentInfo> sclist {
            get {
                return this.fjlist;
            }

            set {
                this.fjlist = value;
            }
        }

        /// <summary>
        /// Sets sfsc directly rather than through IsEnabled; every other property keeps its
        /// default, which is null for the reference types.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ImageJob() {
            this.sfsc = true;
            this.sclist = new List<AttachmentInfo>();//构造附件
            
        }
    }

    //附件
    public class AttachmentInfo {
        private string bcmc;
        private string tcmc;
        private string xl;
        private FileInfo wj;
        public string DisplayName {
            get {
                return this.bcmc;
            }

            set {
                this.bcmc = value;
            }
        }

        public string TargetName {
            get {
                return this.tcmc;
            }

            set {
                this.tcmc = value;
            }
        }

        public string Series {
            get {
                return this.xl;
            }

            set {
                this.xl = value;
            }
        }

        /// <summary>
        /// Null until assigned, because the parameterless constructor sets nothing.
        /// </summary>
        public FileInfo File {
            get {
                return this.wj;
            }

            set {
                this.wj = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public AttachmentInfo() {

        }
    }

}
