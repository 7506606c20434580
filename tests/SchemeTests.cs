/*
 * Tests that drive the scheme manager, device list, settings form and image plan editor through
 * their private fields and handlers, reached by reflection, against a local HTTP server. The
 * server is started per test on port 18081 with its data in a fresh temp folder. The constructor
 * registers a new user whose id feeds both the store and ApiSession, and Dispose closes leftover
 * forms, stops the server and clears the session. Buttons that block on a message box or file
 * dialog are pressed inside Ui, whose timer answers each expected dialog in turn. Helpers build
 * scheme records, template files and import CSVs, so each test states only the data it checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Localization;
using Xunit;
using 产品图片生成;

namespace Tests
{
    /// <summary>Scheme manager, devices, settings and image plans through their own forms, against the in-process stand-in.</summary>
    [Collection("server")]
    public class SchemeTests : IDisposable
    {
        /// <summary>
        /// One flag set lets F and Call reach public, private, static and instance members alike.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// A GUID folder per test instance keeps files from one test out of the next; Dispose
        /// deletes it.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "scheme-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Root handed to the scheme form; Files writes templates under it and ListFile reads list
        /// files from it.
        /// </summary>
        readonly string tpl;
        readonly long uid;
        /// <summary>
        /// The store sends through ApiSession.Send, so it follows the BaseUrl and Uid set in the
        /// constructor.
        /// </summary>
        readonly WELNEREXStore store = new WELNEREXStore(ApiSession.Send, null);

        public SchemeTests()
        {
            tpl = Path.Combine(dir, "pkg", "tpl");
            // The server must be running before Register, which goes through the transport to this
            // port.
            StubServer.Server.Start(18081, Path.Combine(dir, "data"));
            ApiSession.BaseUrl = "http://127.0.0.1:18081";
            WELNEREXLogin.Transport = ApiSession.Send;
            // The random eight-character suffix gives a new user name on every run; the returned
            // Uid keys all later saves and loads.
            uid = WELNEREXLogin.Register("sch" + Guid.NewGuid().ToString("N").Substring(0, 8), "pw").Uid;
            ApiSession.Uid = uid;
        }

        public void Dispose()
        {
            // ToArray copies the open-forms list first, because disposing a form changes
            // Application.OpenForms while it would still be enumerated.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) if (f is WELNEREXSchemeForm || f is ImgPlanEditForm) f.Dispose();
            StubServer.Server.Stop();
            ApiSession.BaseUrl = ""; ApiSession.Uid = 0;
            // A failed delete is ignored, for example when a file is still held open.
            try { Directory.Delete(dir, true); } catch { }
        }

        /// <summary>
        /// Walks from the runtime type up through its base types, so private members declared on a
        /// base form are found; at each level a field wins over a property, and a name found
        /// nowhere throws MissingMemberException.
        /// </summary>
        static object F(object o, string n)
        {
            for (var t = o.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(n, Any); if (f != null) return f.GetValue(o);
                var p = t.GetProperty(n, Any); if (p != null) return p.GetValue(o);
            }
            throw new MissingMemberException(n);
        }
        /// <summary>
        /// Takes the first method with the given name and argument count, so same-count overloads
        /// resolve to whichever reflection lists first.
        /// </summary>
        static object Call(object o, string n, params object[] a) => o.GetType().GetMethods(Any).First(m => m.Name == n && m.GetParameters().Length == a.Length).Invoke(o, a);

        /// <summary>Runs act while a timer answers the dialogs it opens, one step per dialog in order; returns the steps left.</summary>
        static int Ui(Action act, params Func<Form, bool>[] steps)
        {
            // Only the head of the queue is offered forms; it stays there until some form
            // satisfies it, which keeps the steps in order.
            var q = new Queue<Func<Form, bool>>(steps);
            // A Windows Forms timer ticks on the UI message loop, which keeps pumping while a
            // modal dialog opened by act is shown, so the handler can answer that dialog.
            var t = new Timer { Interval = 100 };
            t.Tick += (s, e) =>
            {
                // At most one step is applied per 100 ms tick: the first visible form the head
                // step accepts dequeues it and ends the scan.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    if (q.Count > 0 && f.Visible && q.Peek()(f)) { q.Dequeue(); break; }
            };
            t.Start();
            // The finally stops the timer even when act throws, so no stray tick answers a later
            // test's dialogs.
            try { act(); } finally { t.Stop(); t.Dispose(); }
            // Zero means every step found its dialog; tests assert 0 to prove the expected dialogs
            // appeared.
            return q.Count;
        }
        /// <summary>
        /// Matches only forms whose type name is MessageBoxForm, records the private msgbox_text
        /// when a list is given, and closes the box by setting its DialogResult to r.
        /// </summary>
        static Func<Form, bool> Box(DialogResult r, List<string> texts = null) => f =>
        {
            if (f.GetType().Name != "MessageBoxForm") return false;
            texts?.Add((string)F(f, "msgbox_text"));
            f.DialogResult = r;
            return true;
        };
        /// <summary>
        /// Finds a FileDialog held in a field of the form, types the path into its file name box
        /// and presses its open/save button.
        /// </summary>
        static Func<Form, bool> FileBox(string path) => f =>
        {
            FileDialog d = null;
            // DeclaredOnly with the base-type walk reads each field once, and the loop stops at
            // the first level holding a dialog.
            for (var t = f.GetType(); t != null && d == null; t = t.BaseType)
                d = t.GetFields(Any | BindingFlags.DeclaredOnly).Select(x => x.GetValue(f)).OfType<FileDialog>().FirstOrDefault();
            // A form with no FileDialog field is passed over, and the step waits for a later tick.
            if (d == null) return false;
            ((ComboBox)F(d, "fileNameComboBox")).Text = path;
            ((Button)F(d, "openSaveButton")).PerformClick();
            return true;
        };
        /// <summary>
        /// Matches a plain Form, not a subclass, whose caption starts with title; fills its text
        /// boxes in control order and clicks the button whose DialogResult is OK. More texts than
        /// boxes would throw.
        /// </summary>
        static Func<Form, bool> Dialog(string title, params string[] texts) => f =>
        {
            if (!f.Text.StartsWith(title) || f.GetType() != typeof(Form)) return false;
            var boxes = f.Controls.OfType<TextBox>().ToList();
            for (int i = 0; i < texts.Length; i++) boxes[i].Text = texts[i];
            f.Controls.OfType<Button>().First(b => b.DialogResult == DialogResult.OK).PerformClick();
            return true;
        };

        /// <summary>
        /// Each row is "file,numbers,last"; "a1.psd,1|2," gives TemplateFileName a1.psd, Tathnrs
        /// "1|2" and an empty WbthNumbers. Order counts from 1 in row order, and each template is
        /// normalized before it is added.
        /// </summary>
        static WELNEREX Rec(string c, string p, string v, params string[] rows)
        {
            var s = new WELNEREX { ProductCategory = c, ProductName = p, Variant = v };
            int o = 1;
            foreach (var r in rows)
            {
                var x = r.Split(',');
                var t = new SchemeTemplate { TemplateFileName = x[0], Tathnrs = x[1], WbthNumbers = x[2], Order = o++ };
                t.Normalize();
                s.Templates.Add(t);
            }
            return s;
        }

        void Files(params string[] rel)
        {
            // Creates each file and its folders under tpl, so the form finds that template on
            // disk.
            foreach (var r in rel) { var p = Path.Combine(tpl, r); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, "8BPS"); }
        }

        /// <summary>
        /// Reloads the user's records keyed "category/variant", e.g. Rec("catA","prodA","v1")
        /// becomes "catA/v1"; two records sharing a category and variant would make ToDictionary
        /// throw.
        /// </summary>
        Dictionary<string, WELNEREX> Server() => store.LoadBlobServer(uid, out _).ToDictionary(s => s.ProductCategory + "/" + s.Variant);

        WELNEREXSchemeForm Open(long user, WELNEREXStore with = null)
        {
            // The store is passed only for a user above zero; user 0 opens the form with no store
            // at all.
            var sf = new WELNEREXSchemeForm(tpl, user, user > 0 ? with ?? store : null);
            sf.Show();
            // Pumps messages up to 20 times, 20 ms apart, until the status label shows text, so
            // loading has finished before the test reads the groups.
            for (int i = 0; i < 20 && Status(sf).Length == 0; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            return sf;
        }
        static string Status(Form sf) => ((Label)F(sf, "_statusLabel")).Text;
        static List<object> Groups(Form sf, string list = "_groups") => ((IEnumerable)F(sf, list)).Cast<object>().ToList();
        static void ClickGroup(Form sf, string cat, string column)
        {
            var grid = (DataGridView)F(sf, "_groupGrid");
            // The row is the group's index in _visibleGroups, so a filtered-out category gives -1.
            int row = Groups(sf, "_visibleGroups").FindIndex(g => (string)F(g, "CategoryCode") == cat);
            // Invokes the grid's cell-click handler directly with the named column and that row.
            Call(sf, "OnGroupGridCellContentClick", grid, new DataGridViewCellEventArgs(grid.Columns[column].Index, row));
        }
        string ListFile(string rel) => Path.Combine(tpl, rel, Strings.Vt());
        /// <summary>
        /// Writes a seven-column header from Strings and then the rows, CRLF-ended, in code page
        /// 936, the encoding the tests read list files back with; each row here carries category,
        /// product, folder, variant, file, numbers and a last field.
        /// </summary>
        string Csv(params string[] rows)
        {
            string csv = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".csv");
            // The constructor does not create dir, so it is made here before the first write.
            Directory.CreateDirectory(dir);
            File.WriteAllText(csv, string.Join(",", Strings.Cb(), Strings.jw(), Strings.aCM(), Strings.Jl(), Strings.Kh(), Strings.UR(), Strings.Ut())
                + "\r\n" + string.Join("\r\n", rows) + "\r\n", Encoding.GetEncoding(936));
            return csv;
        }

        [Fact]
        public void Scheme_manager_builds_groups_from_server_records_then_uploads_an_edit()
        {
            // Only a1.psd and b1.psd exist, so a9.psd in catA is a missing template.
            Files("catA/prodA/v1/a1.psd", "catB/prodB/v1/b1.psd");
            Assert.True(store.SaveBlobServer(uid, new[] { Rec("catA", "prodA", "v1", "a1.psd,1|2,", "a9.psd,3,t"), Rec("catB", "prodB", "v1", "b1.psd,1,") }, out string msg, out int a, out _, out _), msg);
            var sf = Open(uid);
            // Groups come back in category order, one per category.
            Assert.Equal(new[] { "catA", "catB" }, Groups(sf).Select(g => (string)F(g, "CategoryCode")).ToArray());
            // the server's lists are written into each scheme folder and read back by the scan's reader
            var rows = WELNEREXImport.Parse(WELNEREXImport.ReadFileAsText(ListFile("catA/prodA/v1"), out _), null, out var errors);
            Assert.Equal(new[] { "a1.psd", "a9.psd" }, rows.Select(r => r.Name).ToArray());
            Assert.Empty(errors);

            // The column named by Strings.abq() opens the group's templates in _templateGrid.
            ClickGroup(sf, "catA", Strings.abq());
            var grid = (DataGridView)F(sf, "_templateGrid");
            Assert.Equal(3, grid.Rows.Count);                                  // two rows and the new-row line
            Assert.Equal(180, grid.Rows[1].Cells[0].Style.ForeColor.R);        // a9.psd is not on disk
            // After this edit the upload raises catA/v1 to version 2 while catB/v1 stays at 1.
            grid.Rows[0].Cells[1].Value = "1|2|5";
            ((Button)F(sf, "_uploadButton")).PerformClick();

            var srv = Server();
            Assert.Equal(2, srv["catA/v1"].ServerVersion);
            Assert.Equal("1|2|5", srv["catA/v1"].Templates[0].Tathnrs);
            Assert.Equal(1, srv["catB/v1"].ServerVersion);                     // resent unchanged: no new version
            // The upload also rewrites the list file in the scheme folder with the edited numbers.
            Assert.Contains("a1.psd,1|2|5,", File.ReadAllText(ListFile("catA/prodA/v1"), Encoding.GetEncoding(936)));
        }

        [Fact]
        public void Scheme_switch_keeps_edits_a_failed_reload_keeps_them_dirty_and_a_failed_delete_is_reported()
        {
            Files("catA/prodA/v1/a1.psd", "catA/prodA/v2/a2.psd");
            store.SaveBlobServer(uid, new[] { Rec("catA", "prodA", "v1", "a1.psd,1,"), Rec("catA", "prodA", "v2", "a2.psd,2,") }, out _, out _, out _, out _);
            int fault = 0;                                                      // 1: the list read answers nothing, 2: every call throws
            // Forwards to ApiSession.Send unless a fault is set; fault 1 answers null only to
            // GETs, so saves still reach the server while the reload fails.
            var sf = Open(uid, new WELNEREXStore((m, p, b) => fault == 2 ? throw new WebException("reset") : fault == 1 && m == "GET" ? null : ApiSession.Send(m, p, b), null));
            ClickGroup(sf, "catA", Strings.abq());
            var grid = (DataGridView)F(sf, "_templateGrid");
            var buttons = ((Control)F(sf, "_schemeButtonPanel")).Controls;
            grid.Rows[0].Cells[1].Value = "1|3";
            ((Button)buttons[1]).PerformClick();                                // v1 edited, then v2 shown
            ((Button)F(sf, "_uploadButton")).PerformClick();
            // The v1 edit survived switching to v2 and was uploaded.
            Assert.Equal("1|3", Server()["catA/v1"].Templates[0].Tathnrs);

            // a new scheme is saved but the list read after it fails: it stays dirty, and the next upload is refused
            Ui(() => ((Button)F(sf, "_importButton")).PerformClick(), FileBox(Csv("catA,prodA,tpl/catA/prodA,v3,a3.psd,1,")));
            // The save inside this upload succeeds, but the list read after it gets nothing back.
            fault = 1;
            ((Button)F(sf, "_uploadButton")).PerformClick();
            fault = 0;
            // v3 reached the server even though the reload failed.
            Assert.Contains("catA/v3", Server().Keys);
            grid.Rows[0].Cells[1].Value = "7";
            // With the reload failed, this upload raises one message box, answered OK, and the
            // server set stays at the same three keys.
            Assert.Equal(0, Ui(() => ((Button)F(sf, "_uploadButton")).PerformClick(), Box(DialogResult.OK)));
            Assert.Equal(new[] { "catA/v1", "catA/v2", "catA/v3" }, Server().Keys.OrderBy(k => k).ToArray());

            // Every call now throws: the delete, confirmed Yes, leaves a status starting with
            // Strings.aCX() and no visible groups.
            fault = 2;
            Assert.Equal(0, Ui(() => ClickGroup(sf, "catA", Strings.abS()), Box(DialogResult.Yes)));
            Assert.StartsWith(Strings.aCX(), Status(sf));
            Assert.Empty(Groups(sf, "_visibleGroups"));
        }

        [Fact]
        public void Demo_mode_is_left_by_its_button_and_by_an_import_without_dropping_server_schemes()
        {
            var sf = Open(uid);                                                 // the server holds nothing yet: offline
            // Saved after the form has loaded, so the form does not yet show catA.
            store.SaveBlobServer(uid, new[] { Rec("catA", "prodA", "v1", "a1.psd,1,") }, out _, out _, out _, out _);
            // Entering and then leaving demo mode reloads from the server: upload is enabled again
            // and catA appears.
            Call(sf, "OnDemoClick", null, EventArgs.Empty);
            Assert.True((bool)F(sf, "_demoMode"));
            Call(sf, "OnDemoClick", null, EventArgs.Empty);
            Assert.False((bool)F(sf, "_demoMode"));
            Assert.True(((Button)F(sf, "_uploadButton")).Enabled);
            Assert.Equal(new[] { "catA" }, Groups(sf).Select(g => (string)F(g, "CategoryCode")).ToArray());

            // Demo mode again; the import leaves it, and the upload sends catD without dropping
            // catA.
            Call(sf, "OnDemoClick", null, EventArgs.Empty);
            Ui(() => ((Button)F(sf, "_importButton")).PerformClick(), FileBox(Csv("catD,prodD,tpl/catD/prodD,v1,d1.psd,1,")));
            ((Button)F(sf, "_uploadButton")).PerformClick();
            Assert.Equal(new[] { "catA/v1", "catD/v1" }, Server().Keys.OrderBy(k => k).ToArray());
        }

        [Fact]
        public void Csv_import_then_upload_without_a_server_keeps_the_lists_in_files()
        {
            // Two variants of one product; the second row's last field is "x".
            string csv = Csv("catD,prodD,tpl/catD/prodD,v1,d1.psd,1,", "catD,prodD,tpl/catD/prodD,v2,d2.psd,2,x");
            // User 0 gets no store, so everything stays in local files.
            var sf = Open(0);
            // Ui returns 0 when the file dialog was answered.
            Assert.Equal(0, Ui(() => ((Button)F(sf, "_importButton")).PerformClick(), FileBox(csv)));
            var g = Groups(sf).Single();
            Assert.Equal(new[] { "v1", "v2" }, ((IEnumerable)F(g, "Schemes")).Cast<object>().Select(s => (string)F(s, "Name")).ToArray());
            // FileShare.None keeps the second import from reading the file; its status starts with
            // Strings.acN() and the groups already imported stay.
            using (new FileStream(csv, FileMode.Open, FileAccess.Read, FileShare.None))      // held by another program
                Assert.Equal(0, Ui(() => ((Button)F(sf, "_importButton")).PerformClick(), FileBox(csv)));
            Assert.StartsWith(Strings.acN(), Status(sf));

            ((Button)F(sf, "_uploadButton")).PerformClick();
            Assert.Contains("d2.psd,2,x", File.ReadAllText(ListFile("catD/prodD/v2"), Encoding.GetEncoding(936)));
            Assert.All(((IEnumerable)F(g, "Schemes")).Cast<object>(), s => Assert.False((bool)F(s, "IsDirty")));
        }

        [Fact]
        public void Workbook_export_imports_back_and_a_bad_row_is_refused()
        {
            Files("catA/prodA/v1/a1.psd");
            store.SaveBlobServer(uid, new[] { Rec("catA", "prodA", "v1", "a1.psd,1|2,n") }, out _, out _, out _, out _);
            WELNEREXSemantic.PlcmCodeNames = null;                              // no product list: every group is exported
            var sf = Open(uid);
            // The workbook's extension comes from Strings.XO().
            string book = Path.Combine(dir, "out" + Strings.XO());
            Assert.Equal(0, Ui(() => ((Button)F(sf, "_exportButton")).PerformClick(), FileBox(book)));
            var sheet = SpreadsheetIo.Read(book, out string err)[0];
            // Rows[1] is the first data row; index 2 is skipped and the other six cells must match
            // the saved record.
            Assert.Equal(new[] { "catA", "prodA", "v1", "a1.psd", "1|2", "n" }, sheet.Rows[1].Where((c, i) => i != 2).ToArray());

            // the exported sheet, renamed to a new product, goes back in through the import
            sheet.Rows[1][1] = "prodZ"; sheet.Rows[1][2] = "tpl/catA/prodZ";
            // The edited sheet is written back over the same workbook before importing it.
            SpreadsheetIo.Write(book, sheet);
            Ui(() => ((Button)F(sf, "_importButton")).PerformClick(), FileBox(book));
            // The renamed row arrives as a second product group beside prodA.
            Assert.Equal(new[] { "prodA", "prodZ" }, Groups(sf).Select(g => (string)F(g, "ProductCode")).ToArray());

            // Appended after the header and the prodZ row, so the status reports it as row 3,
            // counting the header as row 1.
            sheet.Add(new[] { "catA", "prodZ", "tpl/catA/prodZ", "v1", "bad.txt", "1", "" });
            SpreadsheetIo.Write(book, sheet);
            var texts = new List<string>();
            // Two dialogs in order: the file dialog, then one message box naming the bad file.
            Assert.Equal(0, Ui(() => ((Button)F(sf, "_importButton")).PerformClick(), FileBox(book), Box(DialogResult.OK, texts)));
            Assert.StartsWith(Strings.vV() + "3" + Strings.act() + "bad.txt", Status(sf));
            Assert.Contains("bad.txt", texts.Single());
            // The group count stays at two, so no group is added from the refused workbook.
            Assert.Equal(2, Groups(sf).Count);
        }

        [Fact]
        public void Filter_and_group_delete()
        {
            Files("catA/prodA/v1/a1.psd", "catB/prodB/v1/b1.psd");
            store.SaveBlobServer(uid, new[] { Rec("catA", "prodA", "v1", "a1.psd,1,"), Rec("catB", "prodB", "v1", "b1.psd,1,"), Rec("catB", "prodB", "v2", "b2.psd,1,") }, out _, out _, out _, out _);
            var sf = Open(uid);
            ((ComboBox)F(sf, "_filterFieldCombo")).SelectedIndex = 0;
            ((TextBox)F(sf, "_filterTextBox")).Text = "catb";
            Call(sf, "OnAddFilterClick", null, EventArgs.Empty);
            Assert.Equal("catB", (string)F(Groups(sf, "_visibleGroups").Single(), "CategoryCode"));
            Call(sf, "OnClearFiltersClick", null, EventArgs.Empty);
            Assert.Equal(2, Groups(sf, "_visibleGroups").Count);

            // Deleting the group from the column named by Strings.abS() removes both catB variants
            // from the server.
            Assert.Equal(0, Ui(() => ClickGroup(sf, "catB", Strings.abS()), Box(DialogResult.Yes)));
            Assert.Equal(new[] { "catA/v1" }, Server().Keys.ToArray());
            // The v1 list file is gone, and exactly one file matching the Strings.Vt() and
            // Strings.zf() prefix is left in that folder.
            Assert.False(File.Exists(ListFile("catB/prodB/v1")));
            Assert.Single(Directory.GetFiles(Path.Combine(tpl, "catB/prodB/v1"), Strings.Vt() + Strings.zf() + "*"));
        }

        [Fact]
        public void Blob_save_replaces_the_users_set_and_versions_only_changed_text()
        {
            Assert.True(store.SaveBlobServer(uid, new[] { Rec("c", "p", "v1", "a.psd,1,"), Rec("c", "p", "v2", "b.psd,1,") }, out string msg, out int added, out _, out _), msg);
            // Two new records count as two added.
            Assert.Equal(2, added);
            var back = store.LoadBlobServer(uid, out int max);
            back[0].Templates[0].Tathnrs = "9";
            // The first record gets a changed template and an emptied RawJson before it is saved
            // alone.
            back[0].RawJson = "";
            Assert.True(store.SaveBlobServer(uid, back.Take(1), out msg, out added, out int updated, out int same), msg);
            // Saving one record counts one update, and its server version moves to 2.
            Assert.Equal(new[] { 0, 1, 0 }, new[] { added, updated, same });
            var now = store.LoadBlobServer(uid, out max);
            // Single() shows the save replaced the user's whole set: v2 is gone.
            Assert.Equal("c/p/v1 v2", now.Select(s => s.ProductCategory + "/" + s.ProductName + "/" + s.Variant + " v" + s.ServerVersion).Single());
            Assert.True(store.SaveBlobServer(uid, now, out msg, out added, out updated, out same), msg);
            // Saving the unchanged record again counts it as same.
            Assert.Equal(new[] { 0, 0, 1 }, new[] { added, updated, same });
            // Deleting by SchemeId with its key parts leaves the user with no records.
            Assert.True(store.DeleteServer(now[0].SchemeId, "c", "p", "v1", out msg, uid), msg);
            Assert.Empty(store.LoadBlobServer(uid, out max));
        }

        [Fact]
        public void Scheme_json_round_trip_and_sync_states()
        {
            var s = Rec("c", "p", "v", "a.psd,1|2,x");
            s.Version = 3; s.UpdatedAt = "2024-05-01 10:00:00";
            // Tathnrs "1|2" comes back split into Tathlist ["1","2"], and the JSON round trip is
            // exact.
            var back = WELNEREX.FromJson(s.ToJson());
            Assert.Equal(new[] { "1", "2" }, back.Templates[0].Tathlist);
            Assert.Equal(s.ToJson(), back.ToJson());
            // a legacy file: template objects with Mbwjmc, NameRule and tath_nrs, an output with NameRule
            var old = WELNEREX.FromJson("{\"Templates\":[{\"Mbwjmc\":\"a.psd\",\"NameRule\":\"G\",\"tath_nrs\":\"1|2\"}],\"Outputs\":[{\"label\":\"L\",\"NameRule\":\"R\"}]}");
            Assert.Equal(("a.psd", "G", "1|2", "R"), (old.Templates.Single().TemplateFileName, old.Templates[0].Group, old.Templates[0].Tathnrs, old.Outputs.Single().NameRule));
            // MakeKey joins the three parts with "|".
            Assert.Equal("c|p|v", WELNEREX.MakeKey("c", "p", "v"));

            // Clones the round-tripped record with a chosen version and timestamp.
            WELNEREX At(int v, string t) { var x = back.Clone(); x.Version = v; x.UpdatedAt = t; return x; }
            // Equal versions give InSync whatever the timestamps.
            Assert.Equal(WELNEREXSyncState.InSync, WELNEREXSync.Compare(At(3, "x"), At(3, "y")).State);
            // A record on one side only is LocalOnly or ServerNewer.
            Assert.Equal(WELNEREXSyncState.LocalOnly, WELNEREXSync.Compare(back, null).State);
            Assert.Equal(WELNEREXSyncState.ServerNewer, WELNEREXSync.Compare(null, back).State);
            // A higher server version gives ServerNewer; a higher local version with a timestamp
            // gives LocalNewer, and without one Conflict.
            Assert.Equal(WELNEREXSyncState.ServerNewer, WELNEREXSync.Compare(At(3, "2024-05-01 10:00:00"), At(4, "2024-05-02 10:00:00")).State);
            Assert.Equal(WELNEREXSyncState.LocalNewer, WELNEREXSync.Compare(At(5, "2024-05-03 10:00:00"), At(4, "2024-05-02 10:00:00")).State);
            Assert.Equal(WELNEREXSyncState.Conflict, WELNEREXSync.Compare(At(5, ""), At(4, "2024-05-02 10:00:00")).State);
        }

        [Fact]
        public void Device_list_add_past_quota_edit_move_test_and_save()
        {
            // A real listener on a free loopback port gives d1 an address that accepts
            // connections.
            var lsn = new TcpListener(IPAddress.Loopback, 0); lsn.Start();
            int open = ((IPEndPoint)lsn.LocalEndpoint).Port;
            string file = WELNEREXDevices.PathOf(dir);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Device file lines are "name-address", CRLF-separated.
            File.WriteAllText(file, "d1-http://127.0.0.1:" + open + "\r\nd2-http://my-pc:7737\r\n");
            // The second argument is the device limit; the file already holds two, so Add shows a
            // message starting with Strings.T27() then "2".
            using (var df = new WELNEREXDeviceForm(dir, 2))
            {
                df.Show();
                var lv = (ListView)F(df, "_lv");
                var texts = new List<string>();
                Assert.Equal(0, Ui(() => ((Button)F(df, "_btnAdd")).PerformClick(), Box(DialogResult.OK, texts)));
                Assert.StartsWith(Strings.T27() + "2", texts[0]);
                lv.Items[1].Selected = true;
                // An address without a port is refused by ValidAddr, so a message box shows the
                // reason and the item keeps its old address.
                Assert.Equal(0, Ui(() => ((Button)F(df, "_btnEdit")).PerformClick(), Dialog(Strings.T35(), "x-y", "127.0.0.1"), Box(DialogResult.OK, texts)));
                Assert.Equal("http://my-pc:7737", ((WELNEREXDevices.Item)((IList)F(df, "_items"))[1]).Addr);   // a bad address is refused
                Assert.NotEmpty(texts[1]);
                lv.Items[1].Selected = true;
                // A valid address is accepted with no message box.
                Assert.Equal(0, Ui(() => ((Button)F(df, "_btnEdit")).PerformClick(), Dialog(Strings.T35(), "x-y", "http://127.0.0.1:1")));
                lv.Items[1].Selected = true;
                ((Button)F(df, "_btnUp")).PerformClick();
                Assert.Equal(new[] { "x" + Strings.Dash() + "y", "d1" }, lv.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());
                // Tests row 1 (d1, the listener) and then row 0, each answered by one message box;
                // the last two texts start with Strings.T40() and Strings.T42().
                foreach (int row in new[] { 1, 0 })
                {
                    foreach (ListViewItem it in lv.Items) it.Selected = it.Index == row;
                    Ui(() => ((Button)F(df, "_btnTest")).PerformClick(), Box(DialogResult.OK, texts));
                }
                Assert.StartsWith(Strings.T40(), texts[texts.Count - 2]);
                Assert.StartsWith(Strings.T42(), texts[texts.Count - 1]);
                ((Button)F(df, "_btnOk")).PerformClick();
                Assert.Equal(DialogResult.OK, df.DialogResult);
            }
            lsn.Stop();
            // OK writes the list in its new order, one name-address line each.
            Assert.Equal("x" + Strings.Dash() + "y-http://127.0.0.1:1\r\nd1-http://127.0.0.1:" + open + "\r\n", File.ReadAllText(file));
        }

        [Theory]
        [InlineData("127.0.0.1:7735", true)]
        [InlineData("https://my-pc:443/api", true)]
        [InlineData("ftp://h:21", false)]
        [InlineData("http://h", false)]
        [InlineData("http://h:0", false)]
        [InlineData("http://:80", false)]
        [InlineData("", false)]
        public void Device_address_validation(string addr, bool ok)
        {
            // Valid exactly when the reason is empty; port, host and scheme are each checked, as
            // the cases show.
            Assert.Equal(ok, WELNEREXDevices.ValidAddr(addr, out string why));
            Assert.Equal(ok, why.Length == 0);
        }

        [Fact]
        public void Config_template_puts_every_folder_under_the_root()
        {
            // The trailing slash is dropped from the root in the first entry.
            var t = WELNEREXAppCfg.BuildTemplate("/data/r/", null);
            Assert.Equal("/data/r", t[0].Value);
            // Every entry between the first and the last lies under the root joined by
            // Strings.FW().
            Assert.All(t.Skip(1).Take(t.Count - 2), kv => Assert.StartsWith("/data/r" + Strings.FW(), kv.Value));
            // With no server argument the last entry holds the default from Strings.lC(); " srv "
            // is trimmed.
            Assert.Equal(new KeyValuePair<string, string>(Strings.gQ(), Strings.lC()), t.Last());
            Assert.Equal("srv", WELNEREXAppCfg.BuildTemplate("/r", " srv ").Last().Value);
        }

        [Fact]
        public void Settings_edit_saves_and_pushes_then_pull_restores_the_server_copy()
        {
            string app = Path.Combine(dir, "app"), key = Strings.gQ();
            Directory.CreateDirectory(app);
            // A settings file is built from the template before the form reads it.
            WELNEREXAppCfg.Save(app, WELNEREXAppCfg.BuildTemplate(Path.Combine(dir, "root"), null));
            // The server config carries this test's user id, so push and pull reach its copy.
            var sc = WELNEREXServerConfig.Load(app); sc.UserId = (int)uid; sc.Save(app);
            using (var st = new WELNEREXSettingsForm(app))
            {
                st.Show();
                var lv = (ListView)F(st, "lv");
                foreach (ListViewItem it in lv.Items) it.Selected = (string)it.Tag == key;
                var texts = new List<string>();
                // The edit dialog, then one message box starting with Strings.adR(); the new value
                // is saved locally.
                Assert.Equal(0, Ui(() => Call(st, "OnEdit", null, EventArgs.Empty), Dialog(Strings.adw(), "http://127.0.0.1:7736"), Box(DialogResult.OK, texts)));
                Assert.Equal("http://127.0.0.1:7736", WELNEREXAppCfg.Get(app, key, ""));
                Assert.StartsWith(Strings.adR(), texts[0]);
                Assert.EndsWith(Strings.adq(), ((Label)F(st, "lblSaveTip")).Text);   // pushed

                // Changed locally behind the form; PullNow shows two message boxes and restores
                // the server copy in the file and the list.
                WELNEREXAppCfg.Set(app, key, "http://127.0.0.1:9");
                Assert.Equal(0, Ui(() => Call(st, "PullNow"), Box(DialogResult.OK), Box(DialogResult.OK, texts)));
                Assert.Equal("http://127.0.0.1:7736", WELNEREXAppCfg.Get(app, key, ""));
                Assert.Contains("http://127.0.0.1:7736", lv.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));
            }
        }

        [Fact]
        public void Image_plan_editor_new_save_rename_delete_and_pick()
        {
            // A random title keeps these plans apart from any others in ImgPlanLib.Dir.
            string title = "T" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // Plan names are Strings.HD() + title + Strings.Hd() + code; b is a after its code
            // changes to ABD.
            string a = Strings.HD() + title + Strings.Hd() + "ABC", b = Strings.HD() + title + Strings.Hd() + "ABD", c = Strings.HD() + title + "x" + Strings.Hd() + "DEF";
            try
            {
                using (var pf = new ImgPlanEditForm())
                {
                    pf.Show();
                    var lb = (ListBox)F(pf, "lbPlans");
                    void Save(string t, string code, string body)
                    {
                        Call(pf, "btnNew_Click", null, EventArgs.Empty);
                        ((TextBox)F(pf, "txtName")).Text = t; ((TextBox)F(pf, "txtCode")).Text = code; ((TextBox)F(pf, "txtBody")).Text = body;
                        Call(pf, "btnSave_Click", null, EventArgs.Empty);
                    }
                    Save(title, "ABC", "k|v");
                    Save(title + "x", "DEF", "");
                    Assert.True(File.Exists(Path.Combine(ImgPlanLib.Dir, a + Strings.bY())));
                    // Saving a changed code renames the plan: the old file is gone and the body
                    // "k|v" moves to b.
                    lb.SelectedItem = a;
                    ((TextBox)F(pf, "txtCode")).Text = "ABD";
                    Call(pf, "btnSave_Click", null, EventArgs.Empty);
                    Assert.False(File.Exists(Path.Combine(ImgPlanLib.Dir, a + Strings.bY())));
                    Assert.Equal("k|v", ImgPlanLib.Load().Single(p => p.name == b).text);

                    lb.SelectedItem = c;
                    ((TextBox)F(pf, "txtCode")).Text = "D1";
                    var texts = new List<string>();
                    // Code "D1" is refused with one message reading Strings.Mu() + "1" +
                    // Strings.MV().
                    Assert.Equal(0, Ui(() => Call(pf, "btnSave_Click", null, EventArgs.Empty), Box(DialogResult.OK, texts)));
                    Assert.Equal(Strings.Mu() + "1" + Strings.MV(), texts[0]);
                    lb.SelectedItem = c;
                    // The delete, confirmed OK, removes plan c.
                    Assert.Equal(0, Ui(() => Call(pf, "btnDel_Click", null, EventArgs.Empty), Box(DialogResult.OK)));
                    Assert.DoesNotContain(ImgPlanLib.Load(), p => p.name == c);

                    lb.SelectedItem = b;
                    // Picking sets PickedName and closes the editor with OK.
                    Call(pf, "btnPick_Click", null, EventArgs.Empty);
                    Assert.Equal(b, pf.PickedName);
                    Assert.Equal(DialogResult.OK, pf.DialogResult);
                }
            }
            finally { foreach (var n in new[] { a, b, c }) ImgPlanLib.Delete(n); }
        }
    }
}
