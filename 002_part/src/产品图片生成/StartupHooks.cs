using System;
using System.Net;

namespace 产品图片生成
{
    /// <summary>Process-wide settings every HTTP client of the program relies on, set once at start.</summary>
    public static class StartupHooks
    {
        private static bool done;

        public static void Run()
        {
            if (done) return;
            done = true;
            // TLS 1.2 for https servers; no 100-continue round trip before each POST body; more
            // parallel connections than the default two (uploads, job polls, the assistant).
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch (Exception ex) { AppGuard.Log("StartupHooks tls", ex); }
            try { ServicePointManager.Expect100Continue = false; } catch (Exception ex) { AppGuard.Log("StartupHooks expect100", ex); }
            try { if (ServicePointManager.DefaultConnectionLimit < 16) ServicePointManager.DefaultConnectionLimit = 16; } catch (Exception ex) { AppGuard.Log("StartupHooks connections", ex); }
        }
    }
}
