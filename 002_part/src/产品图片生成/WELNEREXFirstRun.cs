using System;
using System.Windows.Forms;
using Localization;

namespace 产品图片生成
{
    /// <summary>First start: without a config the user picks the data root, and the config is written for it.</summary>
    public static class WELNEREXFirstRun
    {
        /// <summary>Lets tests and callers replace the dialog; returns the chosen root or null when cancelled.</summary>
        internal static Func<string> PickRoot = ShowDialog;

        private static string ShowDialog()
        {
            using (var f = new WELNEREXFirstRunForm())
                return f.ShowDialog() == DialogResult.OK ? f.Root : null;
        }

        /// <summary>
        /// True when the start may go on: a config exists, or the user picked a root and its
        /// config was written. False when the dialog was cancelled.
        /// </summary>
        public static bool Ensure(string baseDir)
        {
            if (WELNEREXAppCfg.Exists(baseDir)) return true;
            string root = PickRoot();
            if (string.IsNullOrEmpty(root))
            {
                AppGuard.Note("first run: no data root chosen");
                return false;
            }
            WELNEREXAppCfg.Save(baseDir, WELNEREXAppCfg.BuildTemplate(root, Strings.lC()));
            AppGuard.Note("first run: config written for " + root);
            try { SyncUpQuiet(baseDir); } catch (Exception ex) { AppGuard.Log("first run sync", ex); }
            return WELNEREXAppCfg.Exists(baseDir);
        }

        /// <summary>Pushes the config to the signed-in user's server copy without asking; false when there is no user or it failed.</summary>
        public static bool SyncUpQuiet(string exeDir)
        {
            WELNEREXServerConfig sc = WELNEREXServerConfig.Load(exeDir);
            if (sc.UserId <= 0) return false;
            try { ApiSession.Configure(sc); } catch { }
            string msg; int http; bool emptied;
            bool ok = WELNEREXAppCfg.Push(ApiSession.Send, sc.UserId, exeDir, out msg, out http, out emptied);
            AppGuard.Note("config push " + (ok ? "ok" : "failed") + ": " + msg);
            return ok;
        }
    }
}
