/*
 * Parses keyed text files into value lists, resizes images and edits named text "plans" stored one
 * file per plan. CategoryIndex splits each marked line of a UTF-8 file into a key and a value, and
 * sorts the values into two dictionaries by which marker strings they contain. ImageProcessor
 * scales an image proportionally to a width and saves it through the encoder matching a MIME type.
 * ImgPlanEditForm is a dialog over ImgPlanLib: each button validates its input, calls Load, Save
 * or Delete on the plan folder, then reloads the whole list from disk. The form's plans list and
 * its ListBox are filled together, so list indexes map straight onto plans.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Localization;

namespace 产品图片生成
{
    /// <summary>
    /// Groups the values found in one file by key: flzdlist keeps de-duplicated values per key, and
    /// skuzdlist keeps the raw values of lines of the third kind, duplicates included.
    /// </summary>
    public class CategoryIndex
    {
        string _name;
        Dictionary<string, List<string>> _skuzdlist;
        public Dictionary<string, List<string>> flzdlist;

        public string name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }
        public Dictionary<string, List<string>> skuzdlist
        {
            get
            {
                return this._skuzdlist;
            }
            set
            {
                this._skuzdlist = value;
            }
        }

        /// <summary>
        /// Leaves name unset and both dictionaries empty, for callers that fill the index
        /// themselves.
        /// </summary>
        public CategoryIndex()
        {
            flzdlist = new Dictionary<string, List<string>>();
            skuzdlist = new Dictionary<string, List<string>>();
        }

        /// <summary>
        /// Reads the whole file as UTF-8 lines; lines without the Strings.Gf() marker are skipped,
        /// so a file with no marked line gives two empty dictionaries.
        /// </summary>
        public CategoryIndex(FileInfo wbpt)
        {
            flzdlist = new Dictionary<string, List<string>>();
            skuzdlist = new Dictionary<string, List<string>>();
            // Keeps only the text before the first dot, so "abc.v1.txt" gives the name "abc".
            name = wbpt.Name.Split('.')[0];
            string[] json = System.IO.File.ReadAllLines(wbpt.FullName, System.Text.Encoding.UTF8);
            foreach (string json11 in json)
            {
                if (json11.IndexOf(Strings.Gf()) != -1)
                {
                    // The marker is swapped for Strings.eM() before splitting on '|', so arrStr[0]
                    // is taken as the key and arrStr[1] as the value; any fields after the second
                    // are not read.
                    string[] arrStr = json11.Replace(Strings.Gf(), Strings.eM()).Split('|');
                    // First kind: the value holds the Strings.Mc() or Strings.MD() marker and is
                    // stored as-is under its key in flzdlist.
                    if (arrStr[1].IndexOf(Strings.Mc()) != -1 || arrStr[1].IndexOf(Strings.MD()) != -1)
                    {
                        if (flzdlist.ContainsKey(arrStr[0]))
                        {
                            flzdlist[arrStr[0]].Add(arrStr[1]);
                            // Distinct keeps the first occurrence of each value in order, so
                            // adding "a" to ["a","b"] leaves ["a","b"].
                            flzdlist[arrStr[0]] = flzdlist[arrStr[0]].Distinct().ToList();
                        }
                        else
                        {
                            List<string> l = new List<string>();
                            l.Add(arrStr[1]);
                            flzdlist.Add(arrStr[0], l);
                        }
                    }
                    else if (arrStr[1].IndexOf(Strings.Md()) != -1)
                    {
                        if (flzdlist.ContainsKey(arrStr[0]))
                        {
                            flzdlist[arrStr[0]].Add(Strings.iU());
                            flzdlist[arrStr[0]] = flzdlist[arrStr[0]].Distinct().ToList();
                        }
                        else
                        {
                            List<string> l = new List<string>();
                            l.Add(Strings.iU());
                            flzdlist.Add(arrStr[0], l);
                        }
                        // Unlike flzdlist, skuzdlist gets no Distinct pass, so repeated lines add
                        // repeated entries.
                        if (skuzdlist.ContainsKey(arrStr[0]))
                        {
                            skuzdlist[arrStr[0]].Add(arrStr[1]);
                        }
                        else
                        {
                            List<string> l = new List<string>();
                            l.Add(arrStr[1]);
                            skuzdlist.Add(arrStr[0], l);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Resizes with high-quality bicubic drawing and writes images through a codec looked up by
    /// MIME type.
    /// </summary>
    public static class ImageProcessor
    {
        // 按宽度400等比例缩放
        public static Image ScaleToWidth(Image originalImage)
        {
            int newWidth = 400; // 目标宽度
            // Height follows the same ratio as width and is truncated by the int cast: 800×600
            // gives 0.5 and 400×300, 1000×333 gives 0.4 and 133.2 → 133.
            float scaleFactor = (float)newWidth / originalImage.Width;
            int newHeight = (int)(originalImage.Height * scaleFactor);

            // The returned Bitmap is new and belongs to the caller; originalImage is only read and
            // stays open.
            Bitmap scaledImage = new Bitmap(newWidth, newHeight);
            using (Graphics graphics = Graphics.FromImage(scaledImage))
            {
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.DrawImage(originalImage, new Rectangle(0, 0, newWidth, newHeight),
                    new Rectangle(0, 0, originalImage.Width, originalImage.Height), GraphicsUnit.Pixel);
            }
            return scaledImage;
        }

        // 根据自定义宽度等比例缩放图像
        public static Image ScaleToWidth(Image originalImage, int targetWidth)
        {
            // Same proportional rule as the fixed-width overload, with the width taken from the
            // argument: 1200×900 with targetWidth 300 gives 0.25 and a 300×225 result.
            float scaleFactor = (float)targetWidth / originalImage.Width; // 计算缩放比例
            int newHeight = (int)(originalImage.Height * scaleFactor); // 根据比例计算新高度

            Bitmap scaledImage = new Bitmap(targetWidth, newHeight); // 创建新图像
            using (Graphics graphics = Graphics.FromImage(scaledImage))
            {
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.DrawImage(originalImage, new Rectangle(0, 0, targetWidth, newHeight),
                    new Rectangle(0, 0, originalImage.Width, originalImage.Height), GraphicsUnit.Pixel);
            }
            return scaledImage;
        }

        // 保存图片
        public static void SaveImage(Image image, string savePath, string tplx, long quality = 80L)
        {
            // 按 MIME 类型获取编码器
            ImageCodecInfo jpgEncoder = GetEncoder(tplx);

            // 设置编码参数
            EncoderParameters encoderParams = new EncoderParameters(1);
            // The quality value goes to the codec as a single Encoder.Quality parameter; the
            // default is 80.
            encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);

            // 保存图像
            image.Save(savePath, jpgEncoder, encoderParams);
        }

        // 按 MIME 类型获取编码器
        private static ImageCodecInfo GetEncoder(string lx)
        {
            // Matches an installed encoder's MimeType exactly against lx, such as "image/jpeg",
            // and returns null when none matches.
            foreach (ImageCodecInfo encoder in ImageCodecInfo.GetImageEncoders())
            {
                if (encoder.MimeType == lx)
                {
                    return encoder;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// 图片方案编辑器。
    /// 三栏布局：左列表 / 中名称（【标题】CODE）/ 右正文，自适应大小。
    /// </summary>
    public class ImgPlanEditForm : Form
    {
        /// <summary>
        /// lbPlans holds plan names in the same order as plans, so SelectedIndex is used directly
        /// as an index into plans.
        /// </summary>
        ListBox lbPlans;
        TextBox txtName, txtCode, txtBody;
        Button btnNew, btnSave, btnDel, btnPick, btnCancel;
        Label lbStatus;

        string dir;
        /// <summary>
        /// Reloaded from disk on every Refresh call; each handler reads it, and none edits it in
        /// place.
        /// </summary>
        List<ImgPlanLib.Item> plans;

        /// <summary>
        /// Set only by the pick button, just before the dialog closes with DialogResult.OK.
        /// </summary>
        public string PickedName { get; private set; }

        public ImgPlanEditForm()
        {
            dir = ImgPlanLib.Dir;
            // Controls must exist before Refresh fills the list and the editors.
            Build();
            Refresh(null);
        }

        void Build()
        {
            Text = Strings.ME();
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(720, 520);
            MinimumSize = new Size(600, 420);
            BackColor = Color.White;
            Font = new Font(Strings.h(), 9F);

            FormBorderStyle = FormBorderStyle.Sizable;

            // Anchored top and bottom, the list stretches with the window's height, and
            // IntegralHeight false lets it take any height.
            lbPlans = new ListBox
            {
                Left = 14, Top = 12,
                Width = 240, Height = 422,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left,
                IntegralHeight = false
            };
            lbPlans.SelectedIndexChanged += lbPlans_SelectedIndexChanged;
            Controls.Add(lbPlans);

            Controls.Add(NewLabel(Strings.Me(), 270, 16, 58));
            txtName = new TextBox
            {
                Left = 330, Top = 12,
                Width = 200, Height = 24,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(txtName);
            Controls.Add(NewLabel(Strings.MF(), 540, 16, 56));
            txtCode = new TextBox
            {
                Left = 598, Top = 12,
                Width = 102, Height = 24,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            Controls.Add(txtCode);

            Controls.Add(NewLabel(Strings.Mf(), 270, 42, 430));
            // Multiline and AcceptsReturn let the body hold several lines with Enter typing a
            // newline; WordWrap off keeps long lines whole behind the scroll bars.
            txtBody = new TextBox
            {
                Left = 270, Top = 62,
                Width = 430,
                Height = 372,
                Multiline = true,
                ScrollBars = ScrollBars.Both,
                WordWrap = false,
                AcceptsReturn = true,
                Font = new Font(Strings.Cj(), 9F),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(txtBody);

            btnNew = NewBtn(Strings.MG(), 14, 448, 72, Color.FromArgb(240, 242, 245), Color.FromArgb(30, 30, 30));
            btnNew.Click += btnNew_Click;
            Controls.Add(btnNew);

            btnSave = NewBtn(Strings.Mg(), 92, 448, 72, Color.FromArgb(0, 120, 212), Color.White);
            btnSave.Click += btnSave_Click;
            Controls.Add(btnSave);

            btnDel = NewBtn(Strings.MH(), 170, 448, 72, Color.FromArgb(240, 242, 245), Color.FromArgb(190, 40, 40));
            btnDel.Click += btnDel_Click;
            Controls.Add(btnDel);

            btnPick = NewBtn(Strings.Mh(), 512, 448, 96, Color.FromArgb(0, 150, 90), Color.White);
            // The pick and cancel buttons are anchored bottom-right so they stay in the corner
            // when the window is resized; the left buttons keep their set position.
            btnPick.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnPick.Click += btnPick_Click;
            Controls.Add(btnPick);

            btnCancel = NewBtn(Strings.MI(), 614, 448, 86, Color.FromArgb(240, 242, 245), Color.FromArgb(30, 30, 30));
            btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnCancel.Click += btnCancel_Click;
            Controls.Add(btnCancel);

            lbStatus = new Label
            {
                Left = 270, Top = 450,
                Width = 236, Height = 28,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(110, 110, 110),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                Text = Strings.e()
            };
            Controls.Add(lbStatus);
        }

        static Label NewLabel(string text, int left, int top, int width)
        {
            return new Label { Text = text, Left = left, Top = top, Width = width, Height = 18, AutoSize = false, ForeColor = Color.FromArgb(70, 70, 70) };
        }

        static Button NewBtn(string text, int left, int top, int width, Color back, Color fore)
        {
            return new Button
            {
                Text = text,
                Left = left, Top = top, Width = width, Height = 30,
                FlatStyle = FlatStyle.Flat,
                BackColor = back, ForeColor = fore,
                Font = new Font(Strings.h(), 9F),
                FlatAppearance = { BorderSize = (back == Color.White ? 1 : 0) }
            };
        }

        /// <summary>
        /// Reloads plans from disk, rebuilds the list and reselects keepName by exact ordinal
        /// match, falling back to the first plan; with no plans the editors are set to Strings.e().
        /// </summary>
        void Refresh(string keepName)
        {
            plans = ImgPlanLib.Load();
            lbPlans.BeginUpdate();
            // Clearing Items resets the selection, so assigning sel below raises
            // SelectedIndexChanged and ShowSelected fills the editors.
            lbPlans.Items.Clear();
            foreach (ImgPlanLib.Item it in plans)
                lbPlans.Items.Add(it.name);
            lbPlans.EndUpdate();

            int sel = -1;
            if (!string.IsNullOrEmpty(keepName))
            {
                for (int i = 0; i < plans.Count; i++)
                {
                    if (string.Equals(plans[i].name, keepName, StringComparison.Ordinal))
                    {
                        sel = i;
                        break;
                    }
                }
            }
            if (sel < 0 && plans.Count > 0) sel = 0;
            if (sel >= 0)
                lbPlans.SelectedIndex = sel;
            else
            {
                txtName.Text = Strings.e();
                txtCode.Text = Strings.e();
                txtBody.Text = Strings.e();
            }
            lbStatus.Text = plans.Count == 0 ? Strings.Mi() : (Strings.Cx() + plans.Count + Strings.gw());
        }

        void lbPlans_SelectedIndexChanged(object sender, EventArgs e)
        {
            ShowSelected();
        }

        /// <summary>
        /// Splits the stored name into the title and code boxes; an index outside plans, as after
        /// ClearSelected, changes nothing.
        /// </summary>
        void ShowSelected()
        {
            int i = lbPlans.SelectedIndex;
            if (i < 0 || i >= plans.Count) return;
            string title, code;
            ImgPlanLib.SplitName(plans[i].name, out title, out code);
            txtName.Text = title;
            txtCode.Text = code;
            txtBody.Text = plans[i].text;
        }

        void btnNew_Click(object sender, EventArgs e)
        {
            // With no selection, a later Save treats the entry as new, because oldName then falls
            // back to Strings.e().
            lbPlans.ClearSelected();
            txtName.Text = Strings.e();
            txtCode.Text = Strings.e();
            txtBody.Text = Strings.e();
            txtName.Focus();
            lbStatus.Text = Strings.MJ();
        }

        /// <summary>
        /// Checks run in order (title present, code present, composed name valid, name unused), and
        /// each failure shows a warning and returns before anything is written.
        /// </summary>
        void btnSave_Click(object sender, EventArgs e)
        {
            string title = (txtName.Text ?? Strings.e()).Trim();
            string code = (txtCode.Text ?? Strings.e()).Trim();
            if (title.Length == 0)
            {
                MessageBox.Show(this, Strings.Mj(), Strings.Co(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtName.Focus();
                return;
            }
            if (code.Length == 0)
            {
                MessageBox.Show(this, Strings.MK(), Strings.Co(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtCode.Focus();
                return;
            }
            // The full plan name is composed from the two fields and then checked as a whole by
            // ValidateName, which also decides whether the code is letters only.
            string newName = Strings.HD() + title + Strings.Hd() + code;
            string err = ImgPlanLib.ValidateName(newName);
            if (err != null)
            {
                MessageBox.Show(this, err, Strings.Co(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtCode.Focus();
                return;
            }
            int cur = lbPlans.SelectedIndex;
            string oldName = (cur >= 0 && cur < plans.Count) ? plans[cur].name : Strings.e();
            // Skips the selected entry so saving a plan under its own name is allowed; other names
            // are compared ignoring case, so "【Shoe】AB" is refused while "【shoe】ab" exists.
            for (int i = 0; i < plans.Count; i++)
            {
                if (i == cur) continue;
                if (string.Equals(plans[i].name, newName, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(this, Strings.Mk() + newName + Strings.ML(), Strings.Co(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            // Passing the old name lets ImgPlanLib.Save delete the old file after writing the new
            // one, so editing the title or code renames the plan.
            if (!ImgPlanLib.Save(oldName, newName, txtBody.Text ?? Strings.e()))
            {
                MessageBox.Show(this, Strings.Ml(), Strings.Co(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Reloading by newName keeps the saved plan selected even when the rename moves it to
            // another place in the sorted list.
            Refresh(newName);
            lbStatus.Text = Strings.MM() + newName;
        }

        void btnDel_Click(object sender, EventArgs e)
        {
            int cur = lbPlans.SelectedIndex;
            if (cur < 0 || cur >= plans.Count)
            {
                MessageBox.Show(this, Strings.Mm(), Strings.Co(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The name is read before the confirm dialog; after a successful delete, Refresh(null)
            // selects the first remaining plan.
            string name = plans[cur].name;
            DialogResult r = MessageBox.Show(this, Strings.MN() + name + Strings.Mn(), Strings.MO(), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
            if (r != DialogResult.OK) return;
            if (!ImgPlanLib.Delete(name))
            {
                MessageBox.Show(this, Strings.Mo(), Strings.Co(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Refresh(null);
            lbStatus.Text = Strings.MP() + name;
        }

        void btnPick_Click(object sender, EventArgs e)
        {
            int cur = lbPlans.SelectedIndex;
            if (cur < 0 || cur >= plans.Count)
            {
                MessageBox.Show(this, Strings.Mp(), Strings.Co(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Only a plan selected in the list can be picked; unsaved edits in the text boxes are
            // not part of the result.
            PickedName = plans[cur].name;
            DialogResult = DialogResult.OK;
            Close();
        }

        void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }

    /// <summary>
    /// 图片方案库：每个文件一个方案，文件名即方案名。
    /// </summary>
    public static class ImgPlanLib
    {
        public static string Dir
        {
            // The folder path is recomputed on every access from WELNEREXPaths.DataPath.
            get { return WELNEREXPaths.DataPath(Strings.Gh()); }
        }

        static string FileOf(string name)
        {
            // The plan name is used directly as the file name plus the Strings.bY() extension,
            // which is why ValidateName rejects invalid file-name characters.
            return System.IO.Path.Combine(Dir, name + Strings.bY());
        }

        public class Item
        {
            public string name = Strings.e();
            public string text = Strings.e();
            public string file = Strings.e();
        }

        /// <summary>
        /// Lists every file in Dir matching the Strings.IK() pattern, one Item per readable file,
        /// sorted by name in ordinal order; a missing folder gives an empty list.
        /// </summary>
        public static List<Item> Load()
        {
            List<Item> list = new List<Item>();
            try
            {
                string d = Dir;
                if (!System.IO.Directory.Exists(d)) return list;
                foreach (string f in System.IO.Directory.GetFiles(d, Strings.IK()))
                {
                    try
                    {
                        string n = System.IO.Path.GetFileNameWithoutExtension(f);
                        string t = System.IO.File.ReadAllText(f, new System.Text.UTF8Encoding(false));
                        list.Add(new Item { name = n, text = t, file = f });
                    }
                    catch { }
                }
                list.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.Ordinal));
            }
            catch (Exception ex)
            {
                try { AppGuard.Log(Strings.MQ() + Dir, ex); } catch { }
                // Any failure while listing logs the folder and returns an empty list, not a
                // partial one.
                list.Clear();
            }
            return list;
        }

        /// <summary>
        /// 方案名校验：空名 / 保留名 / 非法字符 / 【标题】CODE 结构不合法 → 返回原因文本，合法返回 null。
        /// </summary>
        public static string ValidateName(string name)
        {
            // Checks run in a fixed order and the first failure's message is returned: empty,
            // reserved name, invalid file-name character, then the 【title】code layout.
            string n = (name ?? Strings.e()).Trim();
            if (n.Length == 0) return Strings.Mq();
            if (n == Strings.gi()) return Strings.MR();
            char[] bad = System.IO.Path.GetInvalidFileNameChars();
            for (int i = 0; i < bad.Length; i++)
            {
                if (n.IndexOf(bad[i]) >= 0) return Strings.Mr() + bad[i];
            }
            if (n[0] != '【') return Strings.MS();
            int close = n.IndexOf('】');
            if (close < 0) return Strings.Ms();
            // Exactly one closing bracket is allowed; a 】 inside the title is refused.
            if (n.IndexOf('】') != n.LastIndexOf('】')) return Strings.MT();
            // close == 1 means the brackets are adjacent, as in "【】AB", so the title is empty.
            if (close == 1) return Strings.Mt();
            string code = n.Substring(close + 1).Trim();
            if (code.Length == 0) return Strings.MU();
            foreach (char ch in code)
            {
                // The code must be ASCII letters only: "【Red】ABC" passes, while "【Red】A1" fails at
                // '1'.
                if (!((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z')))
                    return Strings.Mu() + ch + Strings.MV();
            }
            return null;
        }

        /// <summary>
        /// Reverses the composed name: "【Red】AB" gives title "Red" and code "AB"; a name not
        /// starting with 【, or with an empty title, comes back whole as the title, and code is set
        /// to Strings.e().
        /// </summary>
        public static void SplitName(string name, out string title, out string code)
        {
            string n = (name ?? Strings.e()).Trim();
            title = n;
            code = Strings.e();
            int close = n.IndexOf('】');
            if (n.IndexOf('【') == 0 && close > 1)
            {
                title = n.Substring(1, close - 1);
                code = n.Substring(close + 1).Trim();
            }
        }

        /// <summary>保存：newName 与 oldName 不同时先写新文件再删旧文件（改名）。</summary>
        public static bool Save(string oldName, string newName, string text)
        {
            try
            {
                string d = Dir;
                if (!System.IO.Directory.Exists(d)) System.IO.Directory.CreateDirectory(d);
                string target = FileOf(newName);
                // Text is written to a uniquely named temporary file next to the target first, so
                // an existing plan file is replaced only after the new content is fully written.
                string tmp = target + Strings.Bo() + Guid.NewGuid().ToString(Strings.@as());
                System.IO.File.WriteAllText(tmp, text ?? Strings.e(), new System.Text.UTF8Encoding(false));
                // The existing target is deleted first because File.Move does not overwrite an
                // existing file.
                if (System.IO.File.Exists(target)) System.IO.File.Delete(target);
                System.IO.File.Move(tmp, target);
                string oldFile = FileOf(oldName);
                // The old file is removed only for a real rename; names that differ only in letter
                // case count as the same, so that file is kept.
                if (!string.IsNullOrEmpty(oldName) && !string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase)
                    && System.IO.File.Exists(oldFile))
                    System.IO.File.Delete(oldFile);
                return true;
            }
            catch (Exception ex)
            {
                try { AppGuard.Log(Strings.Mv() + newName, ex); } catch { }
                // Any I/O failure is logged with the new name and reported as false; a temporary
                // file already written stays in place.
                return false;
            }
        }

        /// <summary>
        /// Returns false both when no file exists for the name and when deletion throws; only the
        /// thrown case is logged.
        /// </summary>
        public static bool Delete(string name)
        {
            try
            {
                string f = FileOf(name);
                if (System.IO.File.Exists(f))
                {
                    System.IO.File.Delete(f);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                try { AppGuard.Log(Strings.MW() + name, ex); } catch { }
                return false;
            }
        }
    }
}
