/*
 * Tests the client's start path: first-run root selection and the config it writes, config key
 * editing and data-root folders, folder-name rules, AppGuard's exception capture, and copying the
 * config to and from a StubServer account. It also covers AppLauncher's command-line modes that
 * write diagnostics files or screenshots. Each test works in its own temp folder, which the
 * constructor creates and Dispose removes. Dispose also restores WELNEREXFirstRun.PickRoot after
 * the first-run test replaces it. Screenshot modes are checked only through AssertPng. The last
 * test runs the built executable under mono and waits for it to delete a leftover client.exe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Annotations;
using Localization;
using Xunit;
using 产品图片生成;

namespace Tests
{
    /// <summary>The client's start path: AppLauncher's modes, first run, the app config and its server copy.</summary>
    [Collection("login")]
    public class StartupTests : IDisposable
    {
        /// <summary>
        /// A per-instance folder, so concurrent runs and leftover files never collide.
        /// </summary>
        readonly string tmp = Path.Combine(Path.GetTempPath(), "startup-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The original picker, kept so Dispose can restore it after a test swaps in its own.
        /// </summary>
        readonly Func<string> pick = WELNEREXFirstRun.PickRoot;

        public StartupTests() { Directory.CreateDirectory(tmp); }

        public void Dispose()
        {
            WELNEREXFirstRun.PickRoot = pick;
            try { Directory.Delete(tmp, true); } catch { }
        }

        string F(string name) => Path.Combine(tmp, name);

        /// <summary>
        /// Checks that the file exists, that its decoded format is PNG rather than just its
        /// extension, and that it is over 100 pixels each way.
        /// </summary>
        static void AssertPng(string file)
        {
            Assert.True(File.Exists(file), file);
            // Image.FromFile locks the file until disposed, so using releases it before Dispose
            // deletes the temp folder.
            using (var img = System.Drawing.Image.FromFile(file))
            {
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Png.Guid, img.RawFormat.Guid);
                Assert.True(img.Width > 100 && img.Height > 100);
            }
        }

        [Fact]
        public void First_run_writes_the_config_for_the_chosen_root_and_stops_when_cancelled()
        {
            string app = F("app"), root = F("data");
            // A picker returning null acts as a cancelled dialog: Ensure returns false and writes
            // no config.
            WELNEREXFirstRun.PickRoot = () => null;
            Assert.False(WELNEREXFirstRun.Ensure(app));
            Assert.False(WELNEREXAppCfg.Exists(app));

            int asked = 0;
            // The counter proves the second Ensure reads the existing config instead of asking
            // again.
            WELNEREXFirstRun.PickRoot = () => { asked++; return root; };
            Assert.True(WELNEREXFirstRun.Ensure(app));
            Assert.True(WELNEREXFirstRun.Ensure(app));
            Assert.Equal(1, asked);
            // The written config records the chosen root, the default value under key gQ, and four
            // path keys resolving under root, and the file is sealed.
            Assert.Equal(root, WELNEREXAppCfg.RootOf(app));
            Assert.Equal(Strings.lC(), WELNEREXAppCfg.Get(app, Strings.gQ(), ""));
            foreach (string key in new[] { Strings.gP(), Strings.gp(), Strings.f(), Strings.IY() })
                Assert.StartsWith(root + Strings.FW(), WELNEREXAppCfg.GetAbs(app, key));
            Assert.True(WELNEREXSealed.FileIsSealed(WELNEREXAppCfg.PathOf(app)));
        }

        [Fact]
        public void Config_keys_round_trip_and_data_root_folders_are_created()
        {
            string app = F("cfg"), root = F("root");
            // A fresh config is built and saved, then a value containing an equals sign must
            // round-trip intact.
            WELNEREXAppCfg.Save(app, WELNEREXAppCfg.BuildTemplate(root, "http://127.0.0.1:9"));
            WELNEREXAppCfg.Set(app, "k", "a=b");
            Assert.Equal("a=b", WELNEREXAppCfg.Get(app, "k", null));
            // RemoveKey returns true only when the key was present, so the second removal returns
            // false.
            Assert.True(WELNEREXAppCfg.RemoveKey(app, "k"));
            Assert.False(WELNEREXAppCfg.RemoveKey(app, "k"));
            Assert.Null(WELNEREXAppCfg.Get(app, "k", null));
            Assert.Equal("http://127.0.0.1:9", WELNEREXAppCfg.Get(app, Strings.gQ(), ""));

            // On a new root EnsureDirs creates the root plus one folder per SEED_DIRS entry and
            // returns that count; a second call creates nothing and returns 0.
            int n = WELNEREXAppCfg.EnsureDirs(root, out List<string> fails);
            Assert.Empty(fails);
            Assert.Equal(1 + WELNEREXAppCfg.SEED_DIRS.Count(), n);
            Assert.Equal(0, WELNEREXAppCfg.EnsureDirs(root, out fails));
            Assert.True(Directory.Exists(WELNEREXAppCfg.GetAbs(app, Strings.gp())));
            // A Unix root is left alone by the UNC healing the start runs.
            Assert.Equal(0, WELNEREXPathFix.HealConfigUnc(app));
            Assert.Equal(root, WELNEREXAppCfg.RootOf(app));
        }

        [Theory]
        [InlineData("th", true)]
        [InlineData("", false)]
        [InlineData("a:b", false)]
        [InlineData("NUL", false)]
        [InlineData("dir.", false)]
        public void Data_root_folder_names_follow_the_windows_rules(string name, bool ok)
        {
            // ValidDirName returns true with an empty reason or false with a non-empty one; an
            // empty name, a colon, the reserved NUL and a trailing dot all fail.
            Assert.Equal(ok, WELNEREXAppCfg.ValidDirName(name, out string reason));
            Assert.Equal(ok, reason.Length == 0);
        }

        [Fact]
        public void Run_reports_false_when_the_step_threw()
        {
            // Run returns false instead of rethrowing, and Get returns the fallback 5 when
            // int.Parse throws.
            Assert.True(AppGuard.Run("ok", () => { }));
            Assert.False(AppGuard.Run("boom", () => throw new InvalidOperationException("x")));
            Assert.Equal(5, AppGuard.Get("get", () => int.Parse("z"), 5));
        }

        [Fact]
        public void Push_and_pull_keep_the_users_copy_on_the_server()
        {
            string data = F("srv"), app = F("pp"), root = F("pproot");
            // Port 0 lets StubServer pick a free port and return it.
            int port = StubServer.Server.Start(0, data);
            ApiSession.BaseUrl = "http://127.0.0.1:" + port;
            WELNEREXLogin.Transport = ApiSession.Send;
            // finally stops the server and clears BaseUrl even when an assertion fails, because
            // ApiSession is shared with other tests.
            try
            {
                var reg = WELNEREXLogin.Register("cfguser", "pw");
                Assert.True(reg.Ok, reg.Error);
                Directory.CreateDirectory(root);
                WELNEREXAppCfg.Save(app, WELNEREXAppCfg.BuildTemplate(root, null));
                // Nothing has been pushed for this user yet, so Pull fails with the aEi message.
                Assert.False(WELNEREXAppCfg.Pull(ApiSession.Send, reg.Uid, app, out string msg, out int http, true));
                Assert.StartsWith(Strings.aEi(), msg);

                // Push stores the local config under the uid and reports HTTP 200 with emptied
                // false.
                Assert.True(WELNEREXAppCfg.Push(ApiSession.Send, reg.Uid, app, out msg, out http, out bool emptied), msg);
                Assert.Equal(200, http);
                Assert.False(emptied);
                WELNEREXAppCfg.Set(app, Strings.gQ(), "changed");
                WELNEREXAppCfg.Set(app, "local-only", "1");
                // Pull overwrites key gQ from the server copy but keeps a key that exists only
                // locally.
                Assert.True(WELNEREXAppCfg.Pull(ApiSession.Send, reg.Uid, app, out msg, out http, false), msg);
                Assert.Equal(Strings.lC(), WELNEREXAppCfg.Get(app, Strings.gQ(), ""));
                Assert.Equal("1", WELNEREXAppCfg.Get(app, "local-only", ""));

                // The server's root does not exist on this machine: refused, or kept local with bestEffort.
                WELNEREXAppCfg.Save(app, WELNEREXAppCfg.BuildTemplate(F("elsewhere"), "srv2"));
                Assert.True(WELNEREXAppCfg.Push(ApiSession.Send, reg.Uid, app, out msg, out http, out emptied), msg);
                WELNEREXAppCfg.Save(app, WELNEREXAppCfg.BuildTemplate(root, null));
                // Without bestEffort, a pushed root that does not exist here makes Pull fail and
                // leaves the local gQ value unchanged.
                Assert.False(WELNEREXAppCfg.Pull(ApiSession.Send, reg.Uid, app, out msg, out http, false));
                Assert.StartsWith(Strings.aEi(), msg);
                Assert.Equal(Strings.lC(), WELNEREXAppCfg.Get(app, Strings.gQ(), ""));
                // With bestEffort the pull succeeds, keeps the local root and still takes the
                // other server values such as srv2.
                Assert.True(WELNEREXAppCfg.Pull(ApiSession.Send, reg.Uid, app, out msg, out http, true), msg);
                Assert.Equal(root, WELNEREXAppCfg.RootOf(app));
                Assert.Equal("srv2", WELNEREXAppCfg.Get(app, Strings.gQ(), ""));
            }
            finally { StubServer.Server.Stop(); ApiSession.BaseUrl = ""; }
        }

        [Fact]
        public void Diagnostics_flags_write_their_files_and_return()
        {
            // Both files are deleted first so their presence afterwards comes only from this run.
            string dir = WELNEREXPaths.LogDir(), start = Path.Combine(dir, "_launch_start.txt"), check = Path.Combine(dir, "_startup_check.txt");
            File.Delete(start); File.Delete(check);
            // The NQ flag writes only the launch-start marker and returns without the startup
            // check.
            AppLauncher.Launch(new[] { Strings.NQ() });
            Assert.True(File.Exists(start));
            Assert.False(File.Exists(check));
            // Upper-casing the flag shows it still matches. The check file starts with a UTF-8
            // byte order mark, its first line parses as a date and some non-empty line does not.
            AppLauncher.Launch(new[] { Strings.Nq().ToUpperInvariant() });
            byte[] b = File.ReadAllBytes(check);
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, b.Take(3).ToArray());
            string[] lines = File.ReadAllLines(check);
            Assert.True(DateTime.TryParse(lines[0], out _));
            Assert.Contains(lines, l => l.Length > 0 && !DateTime.TryParse(l, out _));
        }

        [Fact]
        public void Demo_shell_saves_its_screenshot()
        {
            string png = F("demo.png");
            // The png path follows the age flag; Launch returns once the screenshot is written.
            AppLauncher.Launch(new[] { Strings.Nh(), Strings.age(), png, Strings.NN(), Strings.Gk() });
            AssertPng(png);
        }

        [Fact]
        public void Title_shot_without_a_file_goes_to_the_log_folder()
        {
            // With no file argument the title shot lands at _title_launch.png in the log folder;
            // deleting it first ties the assertion to this launch.
            string png = WELNEREXPaths.LogPath("_title_launch.png");
            File.Delete(png);
            AppLauncher.Launch(new[] { "--SHOT-TITLE" });
            AssertPng(png);
        }

        [Fact]
        public void First_run_and_temu_form_shots()
        {
            // Each shot flag takes its output path as the next argument; --shot-first-path gives
            // the root for the first-run form.
            AppLauncher.Launch(new[] { "--shot-first", F("first.png"), "--shot-first-path", F("root") });
            AssertPng(F("first.png"));
            AppLauncher.Launch(new[] { "--shot-form1", F("temu.png"), "--shot-form1-page", Strings.NZ() });
            AssertPng(F("temu.png"));
        }

        [Fact]
        public void Main_form_shot_opens_the_named_page()
        {
            AppLauncher.Launch(new[] { Strings.Nm(), F("main.png"), Strings.NN(), Strings.Gj() });
            AssertPng(F("main.png"));
        }

        [Fact]
        public void Ai_title_tool_opens_alone()
        {
            bool seen = false;
            // A WinForms timer on the UI thread checks every 200 ms for the AiTitleForm, records
            // whether it is visible and closes it, which lets Launch return.
            var t = new Timer { Interval = 200 };
            t.Tick += (s, e) =>
            {
                var f = Application.OpenForms.OfType<AiTitleForm>().FirstOrDefault();
                if (f == null) return;
                seen = f.Visible;
                t.Stop();
                f.Close();
            };
            t.Start();
            AppLauncher.Launch(new[] { Strings.Nj() });
            t.Dispose();
            Assert.True(seen);
        }

        [Fact]
        public void A_start_removes_the_leftover_legacy_program_and_keeps_itself()
        {
            // The client as built, started under Mono in a folder of its own beside an old client.exe.
            string app = F("app"), built = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "002_part", "bin", "Release");
            Directory.CreateDirectory(app);
            foreach (string file in Directory.GetFiles(built)) File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(app, "client.exe"), "old");
            // The executable runs under mono from its own folder, with HOME set to the temp folder
            // so its per-user files stay there.
            var psi = new System.Diagnostics.ProcessStartInfo("mono", "\"" + Path.Combine(app, "产品图片生成.exe") + "\"") { UseShellExecute = false, WorkingDirectory = app };
            psi.EnvironmentVariables["HOME"] = tmp;
            var p = System.Diagnostics.Process.Start(psi);
            // If the process is still running, the finally block kills it so it never outlives the
            // test.
            try
            {
                // Waits up to 300 polls of 100 ms (30 s) for client.exe to vanish, then one more
                // second, before checking the old file is gone and the new exe remains.
                for (int i = 0; i < 300 && File.Exists(Path.Combine(app, "client.exe")); i++) System.Threading.Thread.Sleep(100);
                System.Threading.Thread.Sleep(1000);
                Assert.False(File.Exists(Path.Combine(app, "client.exe")));
                Assert.True(File.Exists(Path.Combine(app, "产品图片生成.exe")));
            }
            finally { if (!p.HasExited) p.Kill(); }
        }
    }
}
