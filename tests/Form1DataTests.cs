/*
 * Drives a hidden Form1 through reflection: each test fills the window's controls by field name,
 * invokes its non-public handlers, and then checks the files, list views and fields they leave
 * behind. A WinForms timer started in the constructor ticks on the UI thread. It answers every
 * message box with Yes and records its text, and it hands any other modal form to the onDialog
 * callback a test supplies. Each test instance works under its own temporary root, which Dispose
 * deletes. The form's config is pointed at a file inside that root before any test body runs.
 * Small writers build solid-colour pictures and a minimal big-endian PSD, so the template scan has
 * real files to parse.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using Xunit;
using 产品图片生成;
using S = Localization.Strings;

namespace Tests
{
    /// <summary>
    /// Form1's template, catalog, ledger, folder, rename/copy and reload jobs, run through the
    /// window's own handlers (the window stays hidden; message boxes are answered by a timer).
    /// </summary>
    [Collection("form1")]
    public class Form1DataTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format (32 hex digits, no dashes) gives each test instance a separate
        /// folder, so leftovers from another run never mix in.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "f1data-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Text of each message box the timer dismissed, in order; the reload test searches it for
        /// the imported-count message.
        /// </summary>
        readonly List<string> answered = new List<string>();
        /// <summary>
        /// A Forms timer runs its Tick through the message loop, so it still fires while a modal
        /// dialog or message box is pumping messages. Without that, any dialog raised by a handler
        /// would block the test forever.
        /// </summary>
        readonly Timer closer = new Timer { Interval = 100 };
        /// <summary>
        /// Returns true when it has dealt with the given modal form; the timer then closes that
        /// form. While it is null, only message boxes are answered.
        /// </summary>
        Func<Form, bool> onDialog;
        Form1 f;

        public Form1DataTests()
        {
            Directory.CreateDirectory(root);
            closer.Tick += delegate
            {
                // ToList takes a snapshot first, because closing a form removes it from OpenForms
                // during the loop.
                foreach (Form d in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (d.GetType().Name == "MessageBoxForm")
                    {
                        // The message text comes from the dialog's non-public msgbox_text field.
                        // If that field is absent, GetField yields null and the Tick throws.
                        answered.Add((string)d.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(d));
                        // Setting DialogResult on a modal form ends its loop and returns Yes to
                        // the caller, so every confirmation is taken as accepted.
                        d.DialogResult = DialogResult.Yes;
                    }
                    else if (d.Modal && onDialog != null && onDialog(d)) d.Close();
                }
            };
            // Started before Form1 is constructed, so dialogs raised during construction are
            // answered as well.
            closer.Start();
            f = new Form1();
            // Swaps in a config stored at root/cfg.xz, so settings saved by handlers stay inside
            // the temp folder; the layout test re-reads that same path.
            Set("config", new WELNEREXConfig(Path.Combine(root, "cfg.xz")));
        }

        public void Dispose()
        {
            // The timer goes first, so no tick touches forms while the window is being disposed.
            closer.Dispose();
            f.Dispose();
            // Deletion can fail while files are still held open; the error is swallowed so cleanup
            // never fails a test.
            try { Directory.Delete(root, true); } catch { }
        }

        /// <summary>
        /// Get and Set search public and non-public instance fields. A mistyped name gives a null
        /// FieldInfo and a NullReferenceException.
        /// </summary>
        T Get<T>(string name) => (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(f);
        void Set(string name, object v) => typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).SetValue(f, v);
        /// <summary>
        /// Picks the one method with this name and argument count. Single throws if none or several
        /// match. Event handlers take sender and e, so callers pass two nulls.
        /// </summary>
        object Call(string name, params object[] args) => typeof(Form1).GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Single(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(f, args);
        void Text(string box, string text) => Get<Control>(box).Text = text;
        /// <summary>
        /// Joins the parts under root, creates every missing level and returns the path; Dir("tpl",
        /// "客户A") yields root\tpl\客户A.
        /// </summary>
        string Dir(params string[] parts) { string d = Path.Combine(new[] { root }.Concat(parts).ToArray()); Directory.CreateDirectory(d); return d; }

        static void Picture(string path, Color c, ImageFormat fmt)
        {
            // Writes a 40×30 picture of one colour in the requested format.
            using (var b = new Bitmap(40, 30)) { using (var g = Graphics.FromImage(b)) g.Clear(c); b.Save(path, fmt); }
        }

        /// <summary>A PSD whose one group "pct{slot}=>{bucket}" holds a smart object {slot} (the bucket names the group of templates).</summary>
        static void Psd(string path, string slot, string bucket, int version = 1)
        {
            // The layer count (3) comes first. Layers are listed bottom-up: the section-divider
            // end marker (lsct 3), then the smart object (SoLd), then the open group (lsct 1) that
            // wraps it.
            var layers = new MemoryStream();
            U16(layers, 3);
            Layer(layers, "</Layer group>", "lsct", 3); Layer(layers, slot, "SoLd", 0); Layer(layers, "pct" + slot + "=>" + bucket, "lsct", 1);
            // The layer-info block must have even length, so one zero byte pads an odd total.
            if (layers.Length % 2 == 1) layers.WriteByte(0);
            using (var o = File.Create(path))
            {
                // Header: signature, version, six reserved bytes, 3 channels, height and width 4,
                // depth 8, and colour mode 3 (RGB).
                Raw(o, Encoding.ASCII.GetBytes("8BPS")); U16(o, version); Raw(o, new byte[6]); U16(o, 3); U32(o, 4); U32(o, 4); U16(o, 8); U16(o, 3);
                // The two zero lengths are the empty colour-mode data and image-resources
                // sections.
                U32(o, 0); U32(o, 0); bool big = version == 2;   // version 2 has 8-byte section lengths
                // The section length covers the 4-byte layer-info length, the layers and the
                // 4-byte global mask length. Version 2 adds 4 because the layer-info length grows
                // to 8 bytes. For 200 bytes of layers: 208 in version 1, 212 in version 2.
                if (big) U32(o, 0); U32(o, 4 + layers.Length + 4 + (big ? 4 : 0)); if (big) U32(o, 0); U32(o, layers.Length); Raw(o, layers.ToArray()); U32(o, 0);
                // Image data: compression 0 (raw), then 48 bytes, which is 3 channels × 4×4 pixels
                // × 1 byte.
                U16(o, 0); Raw(o, new byte[48]);
            }
        }
        static void Layer(Stream b, string name, string key, int kind)
        {
            // Layer record: bounds 0,0,4,4, no channels, blend signature and mode, then opacity
            // 255 followed by clipping, flags and filler as zeros.
            U32(b, 0); U32(b, 0); U32(b, 4); U32(b, 4); U16(b, 0); Raw(b, Encoding.ASCII.GetBytes("8BIMnorm")); Raw(b, new byte[] { 255, 0, 0, 0 });
            byte[] nm = Encoding.ASCII.GetBytes(name);
            var x = new MemoryStream();
            // Mask and blending-range lengths are 0. The name is a Pascal string padded so length
            // byte plus text is a multiple of 4; "A" takes 1+1=2 bytes and gets 2 padding bytes.
            U32(x, 0); U32(x, 0); x.WriteByte((byte)nm.Length); Raw(x, nm); Raw(x, new byte[(4 - (1 + nm.Length) % 4) % 4]);
            // A single additional-info block: signature plus key, length 4, then the 4-byte kind
            // value.
            Raw(x, Encoding.ASCII.GetBytes("8BIM" + key)); U32(x, 4); U32(x, kind);
            // The extra data is length-prefixed, so it is built separately and its length written
            // first.
            U32(b, x.Length); Raw(b, x.ToArray());
        }
        static void Raw(Stream s, byte[] d) => s.Write(d, 0, d.Length);
        /// <summary>
        /// Big-endian writers: U32 writes the high 16 bits before the low.
        /// </summary>
        static void U16(Stream s, int v) { s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static void U32(Stream s, long v) { U16(s, (int)(v >> 16) & 0xFFFF); U16(s, (int)v & 0xFFFF); }

        [Fact]
        public void Template_scan_lists_the_sets_of_a_folder()
        {
            // Folder levels are customer/product/set; the scan should show them as columns 1–3,
            // with the PSD group's bucket G1 as column 4.
            string set = Dir("tpl", "客户A", "产品X", "套1");
            Psd(Path.Combine(set, "主图1.psd"), "A", "G1");
            Psd(Path.Combine(set, "主图2.psd"), "A", "G1", 2);   // a large-document file
            // The set's list file carries a header line led by S.Kh(), then one row per template
            // file.
            File.WriteAllText(Path.Combine(set, S.Vt()), S.Kh() + ",x,y\n主图1.psd,A,\n主图2.psd,A,\n");
            Text("fallbackPathBox", Path.Combine(root, "tpl"));
            Call("ScanTemplates");
            var list = Get<ListView>("fileListView");
            Assert.Equal(2, list.Items.Count);
            Assert.Equal(new[] { "客户A", "产品X", "套1", "G1" }, Enumerable.Range(1, 4).Select(i => list.Items[0].SubItems[i].Text));
            Assert.Equal(new[] { "主图1", "主图2" }, list.Items.Cast<ListViewItem>().Select(i => WELNEREXName.TemplateName(((ImageEntry)i.Tag).mbwj.File.Name)));
            // batchesByName is keyed by the first folder level and holds one batch named after the
            // second.
            Assert.Equal("产品X", Get<Dictionary<string, List<BatchConfig>>>("batchesByName")["客户A"].Single().BatchName);
        }

        [Fact]
        public void Catalog_json_then_ledger_rebuild()
        {
            // The day folder's name must equal the picker's date in yyyyMMdd form.
            string day = "20240105";
            // Layout is out/day/category/product/series/SPU.
            string spu = Dir("out", day, "cat1", "【P】C9", "系列1", "C9A07");
            Picture(Path.Combine(spu, "1.jpg"), Color.Red, ImageFormat.Jpeg);
            Picture(Path.Combine(spu, "2.jpg"), Color.Blue, ImageFormat.Jpeg);
            Picture(Path.Combine(Dir("out", day, "cat1", "【P】D1", "系列1", "D1B02"), "1.jpg"), Color.Red, ImageFormat.Jpeg);
            string msc = Dir("msc", "cat1");
            // Description file named by the SPU's trailing part A07. The asserted list shows its
            // lines trimmed and blank ones dropped.
            File.WriteAllLines(Path.Combine(msc, "A07" + S.bY()), new[] { " t1 ", "", "t2" });
            Text("TargetDirBox", Path.Combine(root, "out")); Text("filterBox", Path.Combine(root, "msc"));
            Text("imagePathBox", Dir("cat")); Text("MappingDirBox", Dir("ledger"));
            Get<DateTimePicker>("datePicker").Value = new DateTime(2024, 1, 5);
            Get<NumericUpDown>("detectLevelBox").Value = 3;

            // Casting null to object makes params wrap it as one argument instead of passing a
            // null array.
            Call("ScanProductFolders", (object)null);
            string catalog = Path.Combine(root, "cat", "cat1", "【P】C9", day + S.bY());
            var drafts = JsonConvert.DeserializeObject<List<ProductDraft>>(File.ReadAllText(catalog));
            var d = drafts.Single();
            Assert.Equal("C9", d.ProductCode);
            Assert.Equal("C9A07", d.spumc);
            Assert.Equal(new[] { "1.jpg", "2.jpg" }, d.tpmclist);
            Assert.True(d.IsCollected);
            Assert.Equal(new[] { "t1", "t2" }, d.msclist);
            Assert.Equal("2/3", d.Message); // two pictures where three were expected
            // each product's catalog holds its own SPUs only, whichever product was read first
            Assert.Equal("D1B02", JsonConvert.DeserializeObject<List<ProductDraft>>(File.ReadAllText(Path.Combine(root, "cat", "cat1", "【P】D1", day + S.bY()))).Single().spumc);
            // Scanning a day with no folder must not write a catalog file for it.
            Get<DateTimePicker>("datePicker").Value = new DateTime(2024, 1, 6);   // no folder for that day
            Call("ScanProductFolders", (object)null);
            Assert.False(File.Exists(Path.Combine(root, "cat", "cat1", "【P】C9", "20240106" + S.bY())));

            Call("ScanAndIndexFiles", null, null);
            string ledger = Path.Combine(root, "ledger", "cat1", "【P】C9.txt");
            // The per-product ledger holds only the tail A07; D1's B02 belongs to D1's ledger, not
            // this one.
            Assert.Equal(new[] { "A07" }, Annotations.LedgerFile.ReadLines(ledger));
            // Column 3 of the log names the catalog file that was read.
            Assert.Contains(Get<ListView>("logListView").Items.Cast<ListViewItem>(), i => i.SubItems[3].Text == day + S.bY());
        }

        [Fact]
        public void Ledger_lines_are_trimmed_and_removed_by_exact_match()
        {
            string ledger = Path.Combine(root, "l.txt");
            // BOM, CRLF endings, a padded line and an empty line: ReadLines should strip the BOM,
            // trim, and skip blanks.
            File.WriteAllText(ledger, "\uFEFFA07\r\n A07x \r\n\r\nB01\r\n", Encoding.UTF8);
            Assert.Equal(new[] { "A07", "A07x", "B01" }, Annotations.LedgerFile.ReadLines(ledger));
            // The argument is trimmed before matching, and A07x survives, so the match is on whole
            // lines. The return value counts removed lines.
            Assert.Equal(1, WELNEREXDelete.RemoveLedgerLines(ledger, " A07 "));
            Assert.Equal(new[] { "A07x", "B01" }, Annotations.LedgerFile.ReadLines(ledger));
            // A missing ledger file gives 0 rather than an exception.
            Assert.Equal(0, WELNEREXDelete.RemoveLedgerLines(Path.Combine(root, "none.txt"), "A07"));
            File.WriteAllLines(ledger, new[] { "c----p----s----A07", "c----p----s----A08" });
            Assert.Equal(1, WELNEREXDelete.RemoveDailyLines(ledger, "c", "p", "s", "A07"));
            // The line holds no tab, so Split yields one element, yet the row still fills
            // category, product, series and tail from the "----" separated text.
            var row = new PendingItem(Annotations.LedgerFile.ReadLines(ledger)[0].Split('\t'), "20240105");
            Assert.Equal(new[] { "20240105", "c", "p", "s", "A08" }, new[] { row.rq, row.cplb, row.cpmc, row.xlmc, row.tah });
        }

        [Fact]
        public void Folder_layout_creates_the_buffer_folders_and_stores_their_keys()
        {
            Text("previewTextBox", "套X"); Text("placeholderTextBox", Dir("buf"));
            string cfg = Path.Combine(root, "cfg.xz");
            Call("CreateDirectoryLayout", null, null);
            // 14 folders at the top of buf, and 11 folders named 套X anywhere below it.
            Assert.Equal(14, Directory.GetDirectories(Path.Combine(root, "buf")).Length);
            Assert.Equal(11, Directory.GetDirectories(Path.Combine(root, "buf"), "套X", SearchOption.AllDirectories).Length);
            // Reopening the config file proves the root path was written to disk, not only set in
            // memory.
            var saved = new WELNEREXConfig(cfg);
            Assert.Equal(Get<Control>("rootPathBox").Text, saved.get(S.gP()));
            Assert.True(Directory.Exists(saved.get(S.gP())));
        }

        /// <summary>Keeps a file of the program folder's data (Form1 reads it beside the running program) and puts it back afterwards.</summary>
        sealed class Keep : IDisposable
        {
            readonly string path; readonly byte[] old;
            /// <summary>
            /// Snapshot of the file's bytes, or null when it does not exist.
            /// </summary>
            public Keep(string path) { this.path = path; old = File.Exists(path) ? File.ReadAllBytes(path) : null; }
            /// <summary>
            /// Restores the snapshot; if there was none, deletes any file created since.
            /// </summary>
            public void Dispose() { if (old != null) File.WriteAllBytes(path, old); else if (File.Exists(path)) File.Delete(path); }
        }

        [Fact]
        public void Folder_creation_makes_the_name_under_the_configured_roots()
        {
            string exe = Application.StartupPath;
            using (new Keep(WELNEREXAppCfg.PathOf(exe)))
            {
                var keys = new[] { S.gP(), S.gp(), S.gt(), S.gU(), S.gu(), S.G(), S.gq(), S.gs() };
                // Each of the eight keys gets its own folder roots/0 … roots/7, so one 新品类 folder
                // is expected under each.
                foreach (var k in keys) WELNEREXAppCfg.Set(exe, k, Dir("roots", Array.IndexOf(keys, k).ToString()));
                Text("previewTextBox", "新品类");
                Call("OnCreateFoldersClick", null, null);
                Assert.Equal(8, Directory.GetDirectories(Path.Combine(root, "roots"), "新品类", SearchOption.AllDirectories).Length);
                Assert.Contains("新品类", Form1.SchemeCategorySync.GetCached());
            }
        }

        [Fact]
        public void Reload_takes_the_server_product_list_and_the_editor_saves_it()
        {
            // Port 0 lets the stub server choose a free port, which it returns.
            int port = StubServer.Server.Start(0, Dir("server"));
            ApiSession.BaseUrl = "http://127.0.0.1:" + port;
            WELNEREXLogin.Transport = ApiSession.Send;
            try
            {
                // A fresh random user name, so registration never collides with an existing
                // account.
                var reg = WELNEREXLogin.Register("plcm-" + Guid.NewGuid().ToString("N").Substring(0, 8), "pw");
                Assert.True(reg.Ok, reg.Error);
                ApiSession.Uid = reg.Uid;
                // the editor: a new row, saved to the file and the server
                var store = new WELNEREXPlcmStore(ApiSession.Send, Dir("editor"));
                // Runs on a timer tick inside the editor's modal loop: adds one row, saves it, and
                // returns true so the timer closes the editor.
                onDialog = d =>
                {
                    var ed = d as WELNEREXPlcmForm;
                    if (ed == null) return false;
                    ed.Grid.Rows.Add("【P】C9", S.Hn(), "", "", "1:1", "5");
                    ed.SaveAll();
                    return true;
                };
                // Returns only after the dialog closes, so the store has been written by the next
                // line.
                WELNEREXPlcmForm.Open(null, store);
                // Substring(3) drops the three characters of "【P】", leaving C9.
                Assert.Equal("C9", store.LoadLocal().Single().ProductName.Substring(3));

                // reload all data: the products come back from the server, the paths from the config
                using (new Keep(WELNEREXPaths.PlcmFile(Application.StartupPath)))
                {
                    var cfg = Get<WELNEREXConfig>("config");
                    cfg.set(S.gP(), Dir("tplroot"));
                    Call("ReloadAllData");   // LoadPlcms reads the product file, then refreshes it from the server,
                    Call("ReloadAllData");   // so the server's list shows from the next load on
                    var products = Get<List<ProductRecord3>>("Products");
                    Assert.Equal("C9", products.Single().ProductCode);
                    Assert.Equal(5, products[0].ProductImageCount);
                    Assert.Equal(2, Get<ComboBox>("plcmComboBox").Items.Count);
                    // The root box holds the configured path after UNC normalisation by FixUnc.
                    Assert.Equal(WELNEREXPathFix.FixUnc(Path.Combine(root, "tplroot")), Get<Control>("rootPathBox").Text);
                    Assert.Contains(answered, m => m.Contains(S.gn() + "1" + S.gO()));
                }
            }
            finally
            {
                StubServer.Server.Stop();
                // Statics are reset so later tests do not send requests to the stopped server.
                ApiSession.BaseUrl = ""; ApiSession.Uid = 0;
            }
        }

        [Fact]
        public void Rename_tab_scans_plans_and_copies()
        {
            string prod = Dir("src", "款A", "系列1", "P001");
            Picture(Path.Combine(prod, "1.jpg"), Color.Red, ImageFormat.Jpeg);
            Picture(Path.Combine(prod, "2.png"), Color.Green, ImageFormat.Png);
            Picture(Path.Combine(prod, "3.jpg"), Color.Blue, ImageFormat.Jpeg);
            Picture(Path.Combine(prod, "4.jpg"), Color.Black, ImageFormat.Jpeg);
            Text("descriptionTextBox", Path.Combine(root, "src"));
            // Hiding the legacy controls leaves the scan and browse buttons alone (Controls.Find ignores case).
            var hidden = new List<string>();
            // Finds every control whose name matches either key, searching all children, and
            // records any visibility change.
            foreach (Control c in new[] { S.LH(), S.Lg() }.SelectMany(n => f.Controls.Find(n, true)))
                c.VisibleChanged += (s, e) => hidden.Add(((Control)s).Name);
            Call("HideLegacyControls");
            Assert.Empty(hidden);
            // Invoking the protected OnClick raises Click just as a user click would, even though
            // the window is hidden.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f.Controls.Find(S.LH(), true).Single(), new object[] { EventArgs.Empty });
            Assert.True(File.Exists(Path.Combine(prod, "2" + S.cW())));   // the PNG among JPEGs is re-encoded
            Assert.False(File.Exists(Path.Combine(prod, "2.png")));
            string twin = Dir("twin");   // a PNG beside a JPEG of the same name is left alone
            Picture(Path.Combine(twin, "5.jpg"), Color.Blue, ImageFormat.Jpeg);
            Picture(Path.Combine(twin, "5.png"), Color.Green, ImageFormat.Png);
            // The return value counts converted files, so 0 means the PNG beside its JPEG twin was
            // skipped.
            Assert.Equal(0, Call("ConvertNonJpegImages", new DirectoryInfo(twin)));
            Assert.True(File.Exists(Path.Combine(twin, "5.png")));
            // Traced: "020241231235959-a.jpg" yields 20241231235959, dropping the leading zero and
            // everything from the dash on.
            Assert.Equal("20241231235959", Call("ExtractNumberFromFileName", "020241231235959-a.jpg"));   // a time stamp as number
            var rows = Get<ListView>("imageListView");
            Assert.Equal("P001", rows.Items.Cast<ListViewItem>().Single().SubItems[2].Text);

            // a plan: number 2 is a required SKU picture named MdRED
            string plans = WELNEREXPaths.DataPath(S.Gh());
            Directory.CreateDirectory(plans);
            string plan = Path.Combine(plans, "planT" + Guid.NewGuid().ToString("N").Substring(0, 6) + S.bY());
            // Each line joins a picture number and its role with S.Gf().
            File.WriteAllLines(plan, new[] { "1" + S.Gf() + S.Mc(), "2" + S.Gf() + S.Md() + "RED" });
            try
            {
                var cats = Get<ComboBox>("categoryComboBox2");
                // Both lists are cleared so LoadDataFolderState refills them and the plan's file
                // name (without extension) becomes a selectable item.
                cats.Items.Clear(); Get<List<CategoryIndex>>("categories").Clear();
                Call("LoadDataFolderState");
                cats.SelectedIndex = cats.Items.IndexOf(Path.GetFileNameWithoutExtension(plan));
                var schemes = Get<ComboBox>("schemeComboBox");
                // Index 1 picks 方案S, which later names the export and thumbnail subfolders.
                schemes.Items.Add(S.gH()); schemes.Items.Add("方案S"); schemes.SelectedIndex = 1;
                // Filler values for boxes the generate handler also reads.
                Text("outputTextBox", "7"); Text("codeTextBox", "x"); Text("rootPathBox", "x"); Text("SourceDirBox", "x");
                Text("fileNameTextBox", "-K");
                Call("OnGenerateClick2", null, null);
            }
            finally { File.Delete(plan); }
            var batch = (ProductImageBatch)rows.Items.Cast<ListViewItem>().Single().Tag;
            Assert.Equal(4, batch.ztlist.Count);
            Assert.Single(batch.xqlist);                 // from the fourth picture on
            Assert.Equal(S.ix() + batch.ReferenceCode + S.aU() + S.Md() + "RED" + S.cW(), batch.skulist.Single().xname);
            // 4 main + 1 detail + 1 SKU picture = 6, matching the six rows of the file list.
            Assert.Equal(6, batch.TotalImages);
            Assert.Equal(6, Get<ListView>("fileListView2").Items.Count);

            Get<TextBox>("exportRootTextBox").Text = Dir("export");
            Text("backgroundPathBox", Dir("thumbs"));
            Call("CopyProductFiles", (object)null);
            // Export layout: root/today's date/scheme/style/series/item number.
            string target = Path.Combine(root, "export", DateTime.Now.ToString("yyyyMMdd"), "方案S", "款A", "系列1", batch.ItemNo);
            Assert.Equal(6, Directory.GetFiles(target).Length);
            Assert.True(File.Exists(Path.Combine(root, "thumbs", "方案S", batch.ReferenceCode + ".jpg")));
            // The thumbnail is written at a width of 400 pixels.
            using (var t = Image.FromFile(Path.Combine(root, "thumbs", "方案S", batch.ReferenceCode + ".jpg"))) Assert.Equal(400, t.Width);
            Assert.Equal(S.iM(), File.ReadAllText(Path.Combine(prod, batch.ItemNo + S.bY())));
        }

        [Fact]
        public void Check_lists_only_the_short_spu_against_its_own_product_and_delete_removes_only_it()
        {
            // Two products of one category in today's ledger: 马克杯 expects 5 pictures, 抱枕 expects 8.
            string day = DateTime.Today.ToString("yyyyMMdd"), series = Dir("out", day, "杯类", "马克杯", "S1");
            // MKA02 gets 4 pictures where 马克杯 expects 5; the other two SPUs hold their full
            // counts.
            foreach (var spu in new[] { Tuple.Create(series, "MKA01", 5), Tuple.Create(series, "MKA02", 4), Tuple.Create(Dir("out", day, "杯类", "抱枕", "S1"), "BZB01", 8) })
                for (int i = 1; i <= spu.Item3; i++) Picture(Path.Combine(Dir(spu.Item1, spu.Item2), i + ".jpg"), Color.Red, ImageFormat.Jpeg);
            string ledger = Path.Combine(Dir("day"), day + S.bY());
            // Ledger lines are category----product----series----tail. The folders use product code
            // plus tail, e.g. MK + A02 = MKA02.
            File.WriteAllLines(ledger, new[] { "杯类----马克杯----S1----A01", "杯类----马克杯----S1----A02", "杯类----抱枕----S1----B01" });
            Set("Products", new List<ProductRecord3> { new ProductRecord3 { ProductName = "马克杯", ProductCode = "MK", ProductImageCount = 5 }, new ProductRecord3 { ProductName = "抱枕", ProductCode = "BZ", ProductImageCount = 8 } });
            Text("TargetDirBox", Path.Combine(root, "out")); Text("CategoryBox", Dir("day")); Text("MappingDirBox", Dir("map"));
            Text("imagePathBox", Dir("json")); Text("filterBox", Dir("collect")); Text("backgroundPathBox", Dir("thumbs"));
            var cats = Get<ComboBox>("categoryComboBox");
            // Index 0 is a placeholder, so selecting 1 picks 杯类.
            cats.Items.Clear(); cats.Items.Add("-"); cats.Items.Add("杯类"); cats.SelectedIndex = 1;
            Call("OnSaveClick", null, null);
            Assert.Equal(2, Get<ListView>("ProductListView").Items.Count);
            Call("DQSP", (object)null);
            var row = Get<ListView>("ImageListView").Items.Cast<ListViewItem>().Single();
            // Columns 3, 5 and 6 give product name, ledger tail, and found/expected picture count.
            Assert.Equal(new[] { "马克杯", "A02", "4/5" }, new[] { row.SubItems[3].Text, row.SubItems[5].Text, row.SubItems[6].Text });
            Call("DeleteListedProducts", (object)null);
            Assert.False(Directory.Exists(Path.Combine(series, "MKA02")));
            Assert.True(Directory.Exists(Path.Combine(series, "MKA01")) && Directory.Exists(Path.Combine(root, "out", day, "杯类", "抱枕", "S1", "BZB01")));

            // a ledger SPU without its folder is listed, also when every folder holds its count
            File.AppendAllLines(ledger, new[] { "杯类----马克杯----S1----A03" });
            // Cleared first, so the next assertion sees only what this listing adds.
            Get<ListView>("ImageListView").Items.Clear();
            Call("DQSP", (object)null);
            Assert.Contains(Get<ListView>("ImageListView").Items.Cast<ListViewItem>(), i => i.SubItems[5].Text == "A03");
        }

        [Fact]
        public void Save_names_number_the_templates_of_a_product()
        {
            // TemplateName strips folder and extension, and SaveName appends "-" and the number:
            // 主图1 with 1 becomes 主图1-1.
            Assert.Equal("主图1-1", WELNEREXName.SaveName(WELNEREXName.TemplateName(@"D:\t\主图1.psd"), 1));
            // The second NumberSet entry "a|b" lists layer names split on '|'; they become the
            // picture replacements in that order.
            var entry = new ImageEntry { mbxq = new NumberSet(new[] { "主图1.psd", "a|b", "" }), mbwj = new ProjectFile(new DirectoryInfo(root), new FileInfo(Path.Combine(root, "主图1.psd"))) };
            var cfg = new ExportConfig(entry, "主图1-1", new Dictionary<string, string> { { "a", "x.jpg" }, { "b", "y.jpg" } }, @"D:\out");
            Assert.Equal(WELNEREXPathFix.FixUnc(Path.Combine(root, "主图1.psd")), cfg.Template);
            Assert.Equal(1, cfg.SaveFormat);
            Assert.Equal(new[] { "a", "b" }, cfg.PicturetRepLay.Select(p => p.LayName));
            var two = new ExportConfig("t.psd", new Dictionary<string, string> { { "a", "x.jpg" } }, "n-2", new Dictionary<string, string> { { "T", "txt" } }, @"D:\o");
            // Reads the names Json.NET gives the serialised properties, so renaming them would
            // break the JSON.
            var json = Newtonsoft.Json.Linq.JObject.FromObject(two);
            Assert.Equal("txt", (string)json["TxtRepLay"][0]["ReplaceText"]);
            Assert.Equal("x.jpg", (string)json["PicturetRepLay"][0]["ReplacePicture"]);
            Assert.Equal("n-2", (string)json["SaveName"]);
        }
    }
}
