using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Annotations;

namespace 产品图片生成
{
    // Worker classes of the main window. They read Form1's private fields, so they nest in it.
    public partial class Form1 : Form
    {
        // ------------------------------------------------------------------
        //  Assistant connection (one WebSocket per device address)
        // ------------------------------------------------------------------

        /// <summary>
        /// The device list holds http(s)://host:port; the assistant speaks ws on that port, so
        /// http maps to ws and https to wss. An address without a scheme gets ws://.
        /// </summary>
        internal static string ToWsAddress(string address)
        {
            string a = (address ?? "").Trim();
            if (a.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return "wss://" + a.Substring(8);
            if (a.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return "ws://" + a.Substring(7);
            if (a.StartsWith("ws://", StringComparison.OrdinalIgnoreCase) || a.StartsWith("wss://", StringComparison.OrdinalIgnoreCase)) return a;
            return "ws://" + a;
        }

        /// <summary>
        /// Returns the open socket kept for this address, or connects a new one and keeps it in
        /// webSocketsByKey. webSocket and socketAddress name the last one used.
        /// </summary>
        private async Task<ClientWebSocket> ConnectAsync(string address)
        {
            string key = (address ?? "").Trim();
            ClientWebSocket ws;
            CancellationToken token;
            lock (syncLock)
            {
                if (webSocketsByKey.TryGetValue(key, out ws) && ws.State == WebSocketState.Open)
                {
                    webSocket = ws; socketAddress = key;
                    return ws;
                }
                if (webSocketCancel == null) webSocketCancel = new CancellationTokenSource();
                token = webSocketCancel.Token;
            }
            ClientWebSocket fresh = new ClientWebSocket();
            try { await fresh.ConnectAsync(new Uri(ToWsAddress(key)), token).ConfigureAwait(false); }
            catch { fresh.Dispose(); throw; }
            lock (syncLock)
            {
                // Another thread may have connected meanwhile; its socket stays in use.
                if (webSocketsByKey.TryGetValue(key, out ws) && ws.State == WebSocketState.Open)
                {
                    try { fresh.Dispose(); } catch { }
                    fresh = ws;
                }
                else if (ws != null) { try { ws.Dispose(); } catch { } }
                webSocketsByKey[key] = fresh;
                webSocket = fresh; socketAddress = key;
            }
            return fresh;
        }

        /// <summary>Drops a socket that failed, so the next batch connects again.</summary>
        private void DropSocket(string address, ClientWebSocket ws)
        {
            lock (syncLock)
            {
                ClientWebSocket kept;
                if (webSocketsByKey.TryGetValue(address ?? "", out kept) && kept == ws) webSocketsByKey.Remove(address ?? "");
                if (webSocket == ws) { webSocket = null; socketAddress = null; }
            }
            try { ws.Abort(); ws.Dispose(); } catch { }
        }

        private static void SendText(ClientWebSocket ws, string text, CancellationToken token)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, token).GetAwaiter().GetResult();
        }

        /// <summary>Reads one whole text message; throws when the socket closes or time runs out.</summary>
        private static string ReceiveText(ClientWebSocket ws, int timeoutMs)
        {
            byte[] buf = new byte[8192];
            using (MemoryStream ms = new MemoryStream())
            using (CancellationTokenSource cts = new CancellationTokenSource(timeoutMs))
            {
                while (true)
                {
                    WebSocketReceiveResult r;
                    try { r = ws.ReceiveAsync(new ArraySegment<byte>(buf), cts.Token).GetAwaiter().GetResult(); }
                    catch (OperationCanceledException) { throw new TimeoutException("no reply from the assistant in " + (timeoutMs / 1000) + " s"); }
                    if (r.MessageType == WebSocketMessageType.Close) throw new WebSocketException("the assistant closed the connection");
                    ms.Write(buf, 0, r.Count);
                    if (r.EndOfMessage) return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
        }

        /// <summary>One assistant reply {ok,job,file,ms,error}.</summary>
        internal class AssistantReply
        {
            [JsonProperty("ok")] public bool Ok;
            [JsonProperty("job")] public string Job;
            [JsonProperty("file")] public string File;
            [JsonProperty("ms")] public long Ms;
            [JsonProperty("error")] public string Error;
        }

        private static string NormDir(string p)
        {
            return (p ?? "").Replace('\\', '/').TrimEnd('/');
        }

        /// <summary>
        /// Parses a reply and checks it belongs to job cfg. Legacy jobs carry no id, so the
        /// assistant's executor answers in order (one reply per message); a successful reply must
        /// name a file inside the job's SaveDirectory, otherwise it is taken as an error.
        /// </summary>
        internal static AssistantReply MatchReply(ExportConfig cfg, string text)
        {
            AssistantReply r;
            try { r = JsonConvert.DeserializeObject<AssistantReply>(text ?? ""); }
            catch (Exception ex) { return new AssistantReply { Ok = false, Error = "bad reply: " + ex.Message }; }
            if (r == null) return new AssistantReply { Ok = false, Error = "empty reply" };
            if (r.Ok)
            {
                string dir = NormDir(cfg.SaveDirectory);
                string file = NormDir(r.File);
                if (file.Length == 0 || (dir.Length > 0 && !file.StartsWith(dir + "/", StringComparison.OrdinalIgnoreCase)))
                {
                    return new AssistantReply { Ok = false, Job = r.Job, File = r.File, Ms = r.Ms, Error = "reply names " + (r.File ?? "no file") + ", not a file of " + cfg.SaveDirectory };
                }
            }
            else if (string.IsNullOrEmpty(r.Error)) r.Error = "failed";
            return r;
        }

        // ------------------------------------------------------------------
        //  Generate images (GenerateImages in Form1.Generate.cs)
        // ------------------------------------------------------------------

        /// <summary>One run of GenerateImages: its window, ledger folder, category, day and pacing.</summary>
        private class RenderJobState
        {
            public Form1 Owner;
            public string BasePath;
            public string ProjectName;
            public string ProjectCode;
            public int TimeoutSeconds;
        }

        /// <summary>One product's rows: the online submit pipeline runs on its own thread.</summary>
        private class FileListContext
        {
            public RenderJobState Job;
            public WELNEREXRenderHook.WELNEREXRenderPipelineState PipelineState;
            public Exception Error;

            /// <summary>Runs the submit pipeline; its failure is kept in Error for the caller's Join.</summary>
            public void RunPipeline()
            {
                try
                {
                    WELNEREXRenderHook.RunSubmitPipeline(PipelineState, Job.TimeoutSeconds);
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
            }
        }

        /// <summary>One FileList row and the remote job that renders it.</summary>
        private class ItemContext
        {
            public FileListContext Runner;
            public ListViewItem Row;
            /// <summary>The remote job of this row (0 offline), taken from its polls.</summary>
            public long JobId;

            /// <summary>Poll callback: shows the remote state on the row and keeps the job id.</summary>
            public void ApplyPollState(WELNEREXRenderPollResult pr)
            {
                if (pr == null) return;
                if (pr.JobId > 0) JobId = pr.JobId;
                try { Row.SubItems[5].Text = pr.JobId + " " + pr.State + (string.IsNullOrEmpty(pr.ErrMsg) ? "" : " " + pr.ErrMsg); } catch { }
            }
        }

        /// <summary>One row's templates, handed to the row's device.</summary>
        private class BatchContext
        {
            public ItemContext PollHandler;
            public Tainfo TaInfo;
            public ProcessContext Plan;
            public ProductRecord Device;
            public List<ExportConfig> Items;
            public int Attempt;

            /// <summary>
            /// Delivers the render jobs to the assistant at Device.DeviceKey over WebSocket: one
            /// text message per job (the serialized ExportConfig), one reply read for each. The
            /// results go to the row, the run counters and, online, the remote job's report.
            /// </summary>
            public void SendBatch(List<ExportConfig> list)
            {
                Form1 f = PollHandler.Runner.Job.Owner;
                ListViewItem row = PollHandler.Row;
                if (list == null) list = Items;
                if (list == null || list.Count == 0) return;
                // A newer run (ResetCounters) supersedes this one; its rows are not sent.
                if (Attempt != f.BaseIndex) return;
                string address = Device != null ? Device.DeviceKey : null;
                string who = (Plan != null ? Plan.khname : "") + "/" + (TaInfo != null ? TaInfo.tah : "");
                Interlocked.Add(ref f.pendingRequestCount, list.Count);
                int ok = 0, failed = 0;
                string lastFile = "";
                List<string> errors = new List<string>();
                List<WELNEREXRenderItem> report = new List<WELNEREXRenderItem>();
                int timeoutMs = Math.Max(30, WELNEREXRenderClient.Cfg != null && WELNEREXRenderClient.Cfg.poll_timeout_sec > 0 ? WELNEREXRenderClient.Cfg.poll_timeout_sec : 120) * 1000;
                int i = 0;
                try
                {
                    if (string.IsNullOrEmpty(address)) throw new InvalidOperationException("no device address");
                    ClientWebSocket ws = f.ConnectAsync(address).GetAwaiter().GetResult();
                    CancellationToken token = f.webSocketCancel.Token;
                    // Rows of different products may share a device; one batch at a time per socket
                    // keeps each reply with its own message.
                    lock (ws)
                    {
                        for (; i < list.Count; i++)
                        {
                            ExportConfig cfg = list[i];
                            AssistantReply r;
                            try
                            {
                                SendText(ws, JsonConvert.SerializeObject(cfg), token);
                                r = MatchReply(cfg, ReceiveText(ws, timeoutMs));
                            }
                            catch
                            {
                                f.DropSocket(address, ws);
                                throw;
                            }
                            Interlocked.Increment(ref f.completedRequestCount);
                            if (r.Ok) { ok++; lastFile = r.File; }
                            else { failed++; errors.Add(cfg.SaveName + ": " + r.Error); }
                            report.Add(new WELNEREXRenderItem { Seq = i + 1, TargetName = r.Ok ? Path.GetFileName(r.File.Replace('\\', '/')) : cfg.SaveName, Status = r.Ok ? 1 : 0, CostMs = (int)Math.Min(int.MaxValue, r.Ms), ErrMsg = r.Ok ? "" : r.Error ?? "" });
                            try { row.SubItems[5].Text = ok + "/" + list.Count + (failed > 0 ? " x" + failed : ""); } catch { }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The jobs not answered count as failed, with the connection's error.
                    for (; i < list.Count; i++)
                    {
                        failed++;
                        Interlocked.Increment(ref f.completedRequestCount);
                        report.Add(new WELNEREXRenderItem { Seq = i + 1, TargetName = list[i].SaveName ?? "", Status = 0, ErrMsg = ex.Message });
                    }
                    errors.Add(address + ": " + ex.Message);
                    AppGuard.Log("SendBatch " + address + " " + who, ex);
                }
                lock (f.pendingKeys)
                {
                    f.infoCount += ok;
                    f.errorLineCount += failed;
                }
                try
                {
                    row.SubItems[5].Text = ok + "/" + list.Count + (errors.Count > 0 ? " " + string.Join("; ", errors.ToArray()) : "");
                    if (lastFile.Length > 0) row.SubItems[6].Text = lastFile;
                    if (failed > 0) row.ForeColor = System.Drawing.Color.Red;
                }
                catch { }
                if (errors.Count > 0) f.AddRecent(who + " " + errors[0]);
                WELNEREXRenderClient.Log("[Ws] " + who + " device=" + address + " run=" + Attempt + " ok=" + ok + " failed=" + failed);
                // Offline rows have no remote job; Report ignores job id 0.
                WELNEREXRenderHook.Report(PollHandler.JobId, report);
            }
        }

        // ------------------------------------------------------------------
        //  Template sets (LoadMB)
        // ------------------------------------------------------------------

        /// <summary>Background load of the template root chosen in rootPathBox.</summary>
        private class MbLoadContext
        {
            public Form1 Owner;
            public string FolderPath;

            /// <summary>
            /// Scans FolderPath (customer\product\template set), fills batchItems and batchesByKey
            /// and the template list on the window's thread, and always clears isBusy.
            /// </summary>
            public void LoadAndShow()
            {
                try
                {
                    WELNEREXMbLoad.Result r = WELNEREXMbLoad.Scan(FolderPath);
                    foreach (string note in r.Notes) AppGuard.Note(note);
                    MethodInvoker show = delegate
                    {
                        Owner.batchItems.Clear();
                        Owner.batchesByKey.Clear();
                        Owner.batchItems.AddRange(r.Mblist);
                        foreach (KeyValuePair<string, List<BatchConfig>> kv in r.CustomerTemplateSets) Owner.batchesByKey[kv.Key] = kv.Value;
                        Owner.fileListView.BeginUpdate();
                        try { Owner.fileListView.Items.Clear(); Owner.FillAllMbListView(); }
                        finally { Owner.fileListView.EndUpdate(); }
                    };
                    if (Owner.IsHandleCreated && Owner.InvokeRequired) Owner.Invoke(show); else show();
                }
                catch (Exception ex)
                {
                    AppGuard.Log("LoadMB " + FolderPath, ex);
                }
                finally
                {
                    Owner.isBusy = false;
                }
            }
        }

        // ------------------------------------------------------------------
        //  Assistant keep-alive, login refresh, run cache
        // ------------------------------------------------------------------

        /// <summary>Starts the assistant from the poll timer (TryStartListener) off the UI thread.</summary>
        private class LoginWorker
        {
            public Form1 Owner;
            public string ServerUrl;

            /// <summary>
            /// Starts 助手\TalvoNo.Assistant.exe when nothing listens at ServerUrl, unless the
            /// assistant left its idle flag; shows the outcome and clears isRefreshing.
            /// </summary>
            public void EnsureServiceRunning()
            {
                string status;
                try
                {
                    if (WELNEREXHelper.AssistantRetired) status = Localization.Strings.LY();
                    else
                    {
                        string msg;
                        bool ok = WELNEREXHelper.EnsureRunning(ServerUrl, out msg, null);
                        if (!ok) WELNEREXHelper.AppendError(Localization.Strings.Ly() + msg);
                        status = ok ? Localization.Strings.LX() : Localization.Strings.Lx();
                    }
                }
                catch (Exception ex)
                {
                    AppGuard.Log("EnsureServiceRunning", ex);
                    status = Localization.Strings.Lx();
                }
                finally
                {
                    Owner.isRefreshing = false;
                }
                try
                {
                    if (Owner.IsHandleCreated && !Owner.IsDisposed) Owner.BeginInvoke(new MethodInvoker(delegate { Owner.SetStatusText(status); }));
                    else Owner.SetStatusText(status);
                }
                catch { }
            }
        }

        /// <summary>Applies a background re-login to the session on the UI thread.</summary>
        private class LoginRefresher
        {
            public Form1 Owner;
            public WELNEREXLoginResult LoginResult;

            /// <summary>Same rule as RefreshPointsFromServerSync: a login as another user leaves Session alone.</summary>
            public void ApplySession()
            {
                WELNEREXLoginResult r = LoginResult;
                if (r == null || Owner.IsDisposed) return;
                if (Owner.Session == null) Owner.Session = r;
                else if (Owner.Session.Uid == r.Uid)
                {
                    Owner.Session.Points = r.Points;
                    Owner.Session.VipExpireTime = r.VipExpireTime;
                    Owner.Session.IsVip = r.IsVip;
                    Owner.Session.AsstQuota = r.AsstQuota;
                }
                Owner.RefreshPointsDisplay();
            }
        }

        /// <summary>Refreshes the product run cache from the server in the background (LoadPlcms).</summary>
        private class RunCacheRefresher
        {
            /// <summary>The application folder the store keeps its files in.</summary>
            public string ServerAddress;

            public void RefreshRunCache()
            {
                try
                {
                    string st;
                    new WELNEREXPlcmStore(ApiSession.Send, ServerAddress).RefreshRunCache(out st);
                    if (!string.IsNullOrEmpty(st)) AppGuard.Note(st);
                }
                catch (Exception ex)
                {
                    AppGuard.Log("RefreshRunCache", ex);
                }
            }
        }

        /// <summary>Shows the run summary of ReportProgress on the UI thread.</summary>
        private class ErrorMessageShower
        {
            public Form1 Owner;
            public string Message;

            public void ShowErrorMessage()
            {
                if (string.IsNullOrEmpty(Message)) return;
                if (Owner != null && !Owner.IsDisposed) MessageBox.Show(Owner, Message);
                else MessageBox.Show(Message);
            }
        }

        // ------------------------------------------------------------------
        //  Folder picker (PickFolderDialog)
        // ------------------------------------------------------------------

        private class DialogCloser
        {
            public Form Dialog;

            /// <summary>A double click on the list accepts the picked folder.</summary>
            public void CloseDialog(object sender, EventArgs e)
            {
                if (Dialog == null) return;
                Dialog.DialogResult = DialogResult.OK;
                Dialog.Close();
            }
        }

        private class FocusHandler
        {
            public DialogCloser Closer;
            public ListBox ListBox;

            public void ActivateAndFocus(object sender, EventArgs e)
            {
                if (Closer != null && Closer.Dialog != null) Closer.Dialog.Activate();
                if (ListBox != null) ListBox.Focus();
            }
        }

        private class ExistingFolderCollector
        {
            public List<string> Folders;

            /// <summary>Adds a folder that exists and is not listed yet (case-insensitive).</summary>
            public void AddExistingFolder(string path)
            {
                if (Folders == null) Folders = new List<string>();
                if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;
                if (Folders.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase))) return;
                Folders.Add(path);
            }
        }

        // ------------------------------------------------------------------
        //  Shared delegates
        // ------------------------------------------------------------------

        private static string EntryName(ImageEntry e)
        {
            if (e == null) return "";
            if (e.mbwj != null && !string.IsNullOrEmpty(e.mbwj.FileName)) return e.mbwj.FileName;
            return e.mbxq != null ? e.mbxq.SourceFileName ?? "" : "";
        }

        private sealed class DelegateCache
        {
            public static readonly DelegateCache Instance = new DelegateCache();

            /// <summary>
            /// Template kinds of a scene: the detail kind carries the detail-image marker iw() in its
            /// template name (the marker CopyProductFiles gives detail images); all others are the
            /// first-image kind, from which GenerateImages takes every entry.
            /// </summary>
            public readonly Func<ImageEntry, bool> IsIwKind = e => EntryName(e).IndexOf(Localization.Strings.iw(), StringComparison.OrdinalIgnoreCase) >= 0;
            public readonly Func<ImageEntry, bool> IsIvKind;
            public readonly Func<ImageEntry, Guid> NewGuidForIv = e => Guid.NewGuid();
            public readonly Func<ImageEntry, Guid> NewGuidForIw = e => Guid.NewGuid();
            // GenerateImages' second category sorts the same two kinds; only the ordering differs there.
            public readonly Func<ImageEntry, bool> IsIvKindAlt;
            public readonly Func<ImageEntry, bool> IsIwKindAlt;
            public readonly Func<ImageEntry, Guid> NewGuidForIvAlt = e => Guid.NewGuid();

            public readonly Func<WELNEREXRenderQueueBatch, IEnumerable<WELNEREXRenderHook.WELNEREXRenderPend>> GetPendingRenders = b => b.Pend;

            /// <summary>ScanProductFolders while a template load holds isBusy: says the load is running.</summary>
            public readonly Action ShowMessage = () => MessageBox.Show(Localization.Strings.HF());

            public readonly Func<FileInfo, bool> NameContainsAa = SkcPicZt.GqTp;
            public readonly Func<FileInfo, bool> NameContainsAaB = SkcPicZt.GqTp;
            public readonly Func<FileInfo, bool> NameContainsIU = SkcPicZt.GqCgXf;

            /// <summary>Background work queued at start: frees the start-up garbage once the window is up.</summary>
            public readonly WaitCallback ReleaseWhenIdle = state =>
            {
                Thread.Sleep(5000);
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            };

            private DelegateCache()
            {
                Func<ImageEntry, bool> iw = IsIwKind;
                IsIvKind = e => e != null && !iw(e);
                IsIvKindAlt = IsIvKind;
                IsIwKindAlt = IsIwKind;
            }
        }

        /// <summary>
        /// Picture kinds in an SPU folder, named as CopyProductFiles names them: main images carry
        /// iv(), SKU images start with ix().
        /// </summary>
        private static class SkcPicZt
        {
            public static readonly Func<FileInfo, bool> GqTp = f => f != null && f.Name.IndexOf(Localization.Strings.iv(), StringComparison.OrdinalIgnoreCase) >= 0;
            public static readonly Func<FileInfo, bool> GqCgXf = f => f != null && f.Name.StartsWith(Localization.Strings.ix(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Puts a SKU under an SKC whose cleaned name starts it (as DQSP does).</summary>
        private class SkcSkuFilter
        {
            public SkcEntry Skc;

            public bool MatchesSkc(SkuEntry s)
            {
                return s != null && s.SkuName != null && Skc != null && Skc.SkcName != null && s.SkuName.StartsWith(Skc.SkcName);
            }
        }

        private class NameFragmentMatcher
        {
            public string Fragment;

            public bool ContainsFragment(string name)
            {
                return !string.IsNullOrEmpty(Fragment) && name != null && name.IndexOf(Fragment, StringComparison.Ordinal) >= 0;
            }
        }
    }
}
