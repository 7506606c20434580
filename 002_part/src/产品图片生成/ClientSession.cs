/*
 * Keeps a small login record (uid, user name, save time) as sealed JSON in client_session.dat. The
 * file sits in the folder of the server config file under the startup path. Write stores only
 * successful logins with a positive uid. TryRestore unseals and parses the file. Clear deletes it.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace 产品图片生成
{
    /// <summary>
    /// 本机缓存的登录会话（uid/用户名），密封保存在服务器配置旁，供 EnsureLoggedIn 免联网恢复。
    /// </summary>
    public static class ClientSession
    {
        private class Saved { public int Uid; public string UserName; public DateTime At; }

        private static string FilePath()
        {
            string dir = Path.GetDirectoryName(WELNEREXPaths.ServerConfigFile(Application.StartupPath));
            return Path.Combine(dir, "client_session.dat");
        }

        public static void Write(WELNEREXLoginResult result)
        {
            // Null, failed or uid-less results write nothing, and any earlier file is kept.
            if (result == null || !result.Ok || result.Uid <= 0) return;
            string p = FilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            // The file is written through WELNEREXSealed, so it can only be read back with
            // UnsealFile.
            WELNEREXSealed.SealFile(p, JsonConvert.SerializeObject(new Saved { Uid = result.Uid, UserName = result.UserName ?? "", At = DateTime.Now }));
        }

        public static bool TryRestore(out int uid, out string userName)
        {
            uid = 0; userName = "";
            string text = WELNEREXSealed.UnsealFile(FilePath());
            if (string.IsNullOrWhiteSpace(text)) return false;
            Saved s;
            // Unparsable text is reported as no session rather than thrown.
            try { s = JsonConvert.DeserializeObject<Saved>(text); } catch { return false; }
            // A record with uid 0 or below is treated like a missing file.
            if (s == null || s.Uid <= 0) return false;
            uid = s.Uid; userName = s.UserName ?? "";
            return true;
        }

        public static void Clear()
        {
            string p = FilePath();
            if (File.Exists(p)) File.Delete(p);
        }
    }
}
