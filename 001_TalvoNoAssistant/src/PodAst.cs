/*
 * Checks a signed session token offline and keeps it on disk encrypted with DPAPI. A token has
 * three dot-separated parts: the header "PA1", a base64url payload, and an RSA signature over
 * "header.payload" that is checked with the embedded public key. GateCheck chains the steps:
 * ReadToken decrypts the file using entropy derived from the machine code, Verify checks the
 * signature and returns the payload text, and ExpOf reads its exp line to compare with the current
 * Unix time. ProtectToFile writes the file, and ReadToken succeeds only when it is given the same
 * machine code.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace TalvoNo.Assistant
{
    /// <summary>
    /// RSA-SHA256 离线验签 + DPAPI 本机密钥保护。
    /// </summary>
    internal static class PodAst
    {
        // ── 验签公钥（RSA 模数 n 与指数 e，base64）──
        private const string N_B64 = "qmNA4PWyrQErnMGdxL/GhYLdFOzpdxAZcK68WGc7x5/oC9MR3Y7jLjmrWRWVNoxSlSHa3OcN6mWRSeSPRlKCURLkEe9ns+LwF8DWmkdUaEuN9KlDt0FsmFohJmG9Iyns4VqPOiR6AolDNVgDvjBP4bU6KGmx8/AzcVcB0kl0iXE0PnX6KYWaGZunUUWXQqSFYgkA/1CWoKldX3B6UooVJg56WHmoLOoK/4+3LRDIsEkjOvF9ldJnAzheqg6/SlzPw7M5jP4kzi060ManffrQAc7Z1msYdoahQNMk51/G/WBdJm/qUq5itNU47SUz5kfH8SmguBMPVR4ycZeJVPxKhw==";
        private const string E_B64 = "AQAB";

        // ── DPAPI 熵前缀（改动等同令所有现存会话文件失效）──
        public const string EntropyPrefix = "TalvoNo.assistant.token.v1|";
        private const int CRYPTPROTECT_UI_FORBIDDEN = 1;
        /// <summary>
        /// Lives in the machine-wide common application data folder, matching the LocalMachine
        /// DPAPI scope used for it.
        /// </summary>
        public static readonly string TokenFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TalvoNo", "client_session.dat");

        // ── Base64url 解码 ──
        private static byte[] B64uDecode(string s)
        {
            // Converts base64url to standard base64 and restores the padding. A 22-character
            // string gains "==" to become 24. A length remainder of 1 is invalid base64, so
            // FromBase64String throws.
            s = s.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
                default: break;
            }
            return Convert.FromBase64String(s);
        }

        /// <summary>
        /// RSA-SHA256 / PKCS#1 验签。Modulus/Exponent 为 Big-Endian，直接喂 RSAParameters。
        /// </summary>
        public static bool Verify(string token, out string canonical)
        {
            canonical = null;
            if (string.IsNullOrEmpty(token)) return false;

            string[] parts = token.Split('.');
            if (parts.Length != 3 || parts[0] != "PA1") return false;

            byte[] signed = Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]);
            byte[] sigBytes = B64uDecode(parts[2]);
            // Any other signature length is rejected before the RSA provider is created.
            if (sigBytes.Length != 256) return false;

            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key out of any persistent key container.
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(new RSAParameters
                {
                    Modulus  = Convert.FromBase64String(N_B64),  // 公钥 n
                    Exponent = Convert.FromBase64String(E_B64)   // 公钥 e
                });
                // VerifyData hashes the signed bytes with SHA-256 and checks the PKCS#1 v1.5
                // signature against them.
                if (!rsa.VerifyData(signed, CryptoConfig.MapNameToOID("SHA256"), sigBytes))
                    return false;
            }

            // The payload is decoded only after the signature has been verified.
            canonical = Encoding.UTF8.GetString(B64uDecode(parts[1]));
            return true;
        }

        public static long ExpOf(string canonical)
        {
            if (string.IsNullOrEmpty(canonical)) return 0;
            // Only the first "exp=" line counts. "sub=x\nexp=12345" gives 12345, and a non-numeric
            // value gives 0.
            foreach (string line in canonical.Split('\n'))
                if (line.StartsWith("exp=", StringComparison.Ordinal))
                {
                    long v;
                    if (long.TryParse(line.Substring(4), out v)) return v;
                    return 0;
                }
            return 0;
        }

        // ── DPAPI（本机） ──
        public static byte[] DeriveEntropy(string mcode)
        {
            // 32 bytes of SHA-256 over the prefix and the machine code. A different machine code
            // yields different entropy, so Unprotect fails.
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(EntropyPrefix + mcode));
        }

        public static void ProtectToFile(string token, string mcode)
        {
            if (string.IsNullOrEmpty(token)) throw new ArgumentNullException("token");
            // .NET FW：ProtectedData 需要 System.Security 程序集引用（项目已带）
            byte[] plain = Encoding.UTF8.GetBytes(token);
            byte[] ent = DeriveEntropy(mcode);
            // LocalMachine scope means any account on this machine can decrypt the file, given the
            // same entropy.
            byte[] cipher = ProtectedData.Protect(plain, ent, DataProtectionScope.LocalMachine);

            string dir = Path.GetDirectoryName(TokenFilePath);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // Overwrites any existing token file.
            File.WriteAllBytes(TokenFilePath, cipher);
        }

        public static string ReadToken(string mcode)
        {
            if (!File.Exists(TokenFilePath)) return null;
            byte[] cipher = File.ReadAllBytes(TokenFilePath);
            byte[] ent = DeriveEntropy(mcode);
            // Throws CryptographicException when the entropy or the data doesn't match.
            byte[] plain = ProtectedData.Unprotect(cipher, ent, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(plain);
        }

        // ── 特征码闸口 ──
        //   0 = 放行；1 = 无证书（未登录）；2 = 证书校验失败（被篡改/非法）；3 = 证书过期
        public static int GateCheck(string mcode)
        {
            string tok;
            // Any read or decrypt error, such as a changed machine code, is reported as "no
            // certificate".
            try { tok = ReadToken(mcode); }
            catch { return 1; }
            if (string.IsNullOrEmpty(tok)) return 1;
            string canonical;
            if (!Verify(tok, out canonical)) return 2;
            long exp = ExpOf(canonical);
            // A missing or unparsable exp comes back as 0 and is treated as expired. An exp equal
            // to the current second is also expired.
            if (exp <= 0 || exp <= EpochNow()) return 3;
            return 0;
        }

        private static long EpochNow()
        {
            // Whole seconds since the Unix epoch, truncated toward zero.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
    }
}
