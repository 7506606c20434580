// stand-in for the product's own server: sign-in part (register, login). Accounts answer unpaid unless a test calls SetPaid.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace StubServer
{
    public sealed class Account
    {
        public int Uid;
        public string UserName, Salt, PasswordHash, MachineCode;
        public DateTime? PaidUntil;
        public int Points;
    }

    public static class Accounts
    {
        const string File = "accounts";

        public static List<Account> All() => Store.Read<List<Account>>(File) ?? new List<Account>();

        public static Account Find(string userName) =>
            All().FirstOrDefault(a => string.Equals(a.UserName, (userName ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

        public static Account Get(long uid) => All().FirstOrDefault(a => a.Uid == uid);

        /// <summary>True while the account's paid period lasts. Other routes use it for their own gates.</summary>
        public static bool IsPaid(long uid) { var a = Get(uid); return a?.PaidUntil != null && a.PaidUntil.Value > DateTime.Now; }

        /// <summary>Makes an account paid until the given time. Only a test calls this in-process; no route does.</summary>
        public static void SetPaid(string userName, DateTime until, int points)
        {
            lock (Store.Sync)
            {
                var all = All();
                var a = all.FirstOrDefault(x => string.Equals(x.UserName, userName, StringComparison.OrdinalIgnoreCase))
                        ?? throw new ArgumentException("no account " + userName);
                a.PaidUntil = until; a.Points = points;
                Store.Write(File, all);
            }
        }

        static string Hash(string salt, string pw)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(salt + "\n" + (pw ?? ""))));
        }

        static object Error(string msg, int code) => new { ok = false, error = msg, error_code = code };

        /// <summary>The envelope WELNEREXLogin.ParseEnvelope reads.</summary>
        internal static object Envelope(Account a)
        {
            bool paid = a.PaidUntil != null && a.PaidUntil.Value > DateTime.Now;
            return new
            {
                ok = true,
                data = new
                {
                    Uid = a.Uid,
                    UserName = a.UserName,
                    isVip = paid ? 1 : 0,
                    vipExpireTime = paid ? a.PaidUntil.Value.ToString("yyyy-MM-dd HH:mm:ss") : "",
                    expireTime = paid ? (int)(a.PaidUntil.Value.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds : 0,
                    asstQuota = paid ? 1 : 0,
                    points = paid ? a.Points : 0
                }
            };
        }

        static bool ReadCreds(Req r, out string user, out string pw, out string mc)
        {
            user = ((string)r.Json?["UserName"] ?? "").Trim();
            pw = (string)r.Json?["Password"] ?? "";
            mc = (string)r.Json?["MachineCode"] ?? "";
            return user.Length > 0 && pw.Length > 0;
        }

        [Route("POST", "/api/client/v1/register")]
        public static object Register(Req r)
        {
            if (!ReadCreds(r, out var user, out var pw, out var mc)) return Error("missing_credentials", 400);
            lock (Store.Sync)
            {
                var all = All();
                if (all.Any(a => string.Equals(a.UserName, user, StringComparison.OrdinalIgnoreCase)))
                    return Error("user_exists", 409);
                var salt = Guid.NewGuid().ToString("N");
                var acc = new Account
                {
                    Uid = all.Count == 0 ? 1 : all.Max(a => a.Uid) + 1,
                    UserName = user, Salt = salt, PasswordHash = Hash(salt, pw), MachineCode = mc
                };
                all.Add(acc);
                Store.Write(File, all);
                return Envelope(acc);
            }
        }

        [Route("POST", "/api/client/v1/login")]
        public static object Login(Req r)
        {
            if (!ReadCreds(r, out var user, out var pw, out var mc)) return Error("missing_credentials", 400);
            lock (Store.Sync)
            {
                var all = All();
                var acc = all.FirstOrDefault(a => string.Equals(a.UserName, user, StringComparison.OrdinalIgnoreCase));
                if (acc == null || acc.PasswordHash != Hash(acc.Salt, pw)) return Error("bad_credentials", 401);
                if (acc.MachineCode != mc) { acc.MachineCode = mc; Store.Write(File, all); }
                return Envelope(acc);
            }
        }
    }
}
