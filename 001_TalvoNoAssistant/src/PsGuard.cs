/*
 * Finds the visible top-level dialogs that the Photoshop process owns, reads their text and button
 * captions, and closes them, using only user32 window enumeration and posted messages. Scan finds
 * the Photoshop process by name and keeps its visible windows of class "PSDialogBox", then walks
 * each one's child controls to build a Modal snapshot. Dismiss re-runs Scan and, for each dialog,
 * tries captions in a fixed order through ClickButton before falling back to cancel and close
 * messages. KillPhotoshop ends every process with that name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace TalvoNo.Assistant
{
    /// <summary>
    /// 盯着 Photoshop 自己的弹窗。
    ///
    /// 本模块不碰 COM。它找的是 Photoshop 进程**自己**弹出来的顶层对话框：
    ///   · 先读出对话框里的文字和按钮；
    ///   · 需要时按 取消 / Cancel / 确定 / OK 的顺序点掉，点不到就发取消和关闭消息。
    ///
    /// 整个扫描只用到 user32 的窗口枚举和按钮消息。
    /// </summary>
    internal static class PsGuard
    {
        /// <summary>
        /// Snapshot of one dialog taken at scan time: its handle, the joined Static/Edit text, and
        /// the button captions joined with "/".
        /// </summary>
        internal sealed class Modal
        {
            public IntPtr Handle;
            public string Text;
            public string Buttons;
            public override string ToString()
            {
                // Line breaks become spaces and the text is capped at 300 characters, so a
                // 350-character message prints as its first 300 characters plus "…".
                string t = (Text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
                if (t.Length > 300) t = t.Substring(0, 300) + "…";
                return "「" + t + "」（按钮：" + Buttons + "）";
            }
        }

        /// <summary>
        /// Callback for EnumWindows/EnumChildWindows; returning true keeps the enumeration going.
        /// </summary>
        private delegate bool EnumProc(IntPtr h, IntPtr l);

        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc cb, IntPtr p);
        [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr parent, EnumProc cb, IntPtr p);
        [DllImport("user32.dll")] private static extern int GetWindowThreadProcessId(IntPtr h, out int pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowTextW(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassNameW(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        private const string PsProcessName = "Photoshop";
        private const int BM_CLICK = 0x00F5, WM_COMMAND = 0x0111, WM_CLOSE = 0x0010, IDCANCEL = 2;

        /// <summary>
        /// Titles longer than the 2048-character buffer come back cut off, and class names are cut
        /// off at 256.
        /// </summary>
        private static string TextOf(IntPtr h) { var sb = new StringBuilder(2048); GetWindowTextW(h, sb, sb.Capacity); return sb.ToString(); }
        private static string ClassOf(IntPtr h) { var sb = new StringBuilder(256); GetClassNameW(h, sb, sb.Capacity); return sb.ToString(); }

        /// <summary>
        /// Returns null when no process matches; when several run, only the first one returned is
        /// used by Scan.
        /// </summary>
        internal static Process FindPhotoshop()
        {
            var all = Process.GetProcessesByName(PsProcessName);
            return all.Length == 0 ? null : all[0];
        }

        /// <summary>Photoshop 名下所有可见的顶层对话框，连同它的按钮与文字一起读出来。</summary>
        internal static List<Modal> Scan()
        {
            var found = new List<Modal>();
            var proc = FindPhotoshop();
            if (proc == null) return found;
            int pid = proc.Id;
            var tops = new List<IntPtr>();
            // A window is kept only if its owning pid matches, it is visible, and its class name
            // is exactly "PSDialogBox".
            EnumWindows(delegate(IntPtr h, IntPtr p) {
                int op; GetWindowThreadProcessId(h, out op);
                if (op == pid && IsWindowVisible(h) && ClassOf(h) == "PSDialogBox") tops.Add(h);
                return true;
            }, IntPtr.Zero);
            foreach (var top in tops)
            {
                var m = new Modal { Handle = top };
                var texts = new List<string>(); var buttons = new List<string>();
                // Visits the dialog's descendant controls: visible "Button" controls with a
                // non-empty caption go to buttons, and non-empty "Static"/"Edit" go to texts;
                // other classes are ignored.
                EnumChildWindows(top, delegate(IntPtr child, IntPtr p) {
                    if (!IsWindowVisible(child)) return true;
                    string cls = ClassOf(child); string txt = TextOf(child).Trim();
                    if (cls == "Button" && txt.Length > 0) buttons.Add(txt);
                    else if (cls == "Static" || cls == "Edit") { if (txt.Length > 0) texts.Add(txt); }
                    return true;
                }, IntPtr.Zero);
                m.Text = string.Join(" ", texts.ToArray());
                m.Buttons = string.Join("/", buttons.ToArray());
                found.Add(m);
            }
            return found;
        }

        // ===========================================================
        // 关对话框
        // ===========================================================

        /// <summary>把当前所有对话框点掉（取消优先），返回它们的清单摘要。</summary>
        internal static bool Dismiss(out string what)
        {
            // With no dialogs, what stays null and the method returns false.
            what = null;
            var modals = Scan();
            if (modals.Count == 0) return false;
            var parts = new List<string>();
            foreach (var m in modals)
            {
                parts.Add(m.ToString());
                // Short-circuit order makes the first caption that matches win, so a dialog with
                // "确定/取消" gets "取消" clicked and never "确定".
                if (!ClickButton(m, "取消") && !ClickButton(m, "Cancel") && !ClickButton(m, "确定") && !ClickButton(m, "OK"))
                {
                    // Used only when no caption matched. Messages are posted, not sent, so true
                    // means dialogs were found, not that they are already closed.
                    PostMessage(m.Handle, WM_COMMAND, new IntPtr(IDCANCEL), IntPtr.Zero);
                    PostMessage(m.Handle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                }
            }
            // The summary joins each dialog's ToString with a full-width semicolon.
            what = string.Join("；", parts.ToArray());
            return true;
        }

        private static bool ClickButton(Modal m, string caption)
        {
            bool hit = false;
            // Once hit is set, later children are skipped but enumeration still runs to the end,
            // so at most one button is clicked per call.
            EnumChildWindows(m.Handle, delegate(IntPtr child, IntPtr p) {
                if (hit || !IsWindowVisible(child)) return true;
                if (ClassOf(child) != "Button") return true;
                string t = TextOf(child).Trim();
                // Case-insensitive substring match, so "Cancel" also matches a caption such as
                // "Cancel All".
                if (t.IndexOf(caption, StringComparison.OrdinalIgnoreCase) < 0) return true;
                PostMessage(child, BM_CLICK, IntPtr.Zero, IntPtr.Zero);
                hit = true;
                return true;
            }, IntPtr.Zero);
            return hit;
        }

        /// <summary>硬退出：结束所有 Photoshop 进程。</summary>
        internal static bool KillPhotoshop(string why)
        {
            // Unlike Scan, this targets every process with that name, not just the first one.
            var procs = Process.GetProcessesByName(PsProcessName);
            if (procs.Length == 0) return false;
            bool any = false;
            foreach (var pr in procs)
            {
                try
                {
                    Log.Write("强制结束 Photoshop（pid " + pr.Id + "）：" + why);
                    pr.Kill();
                    // Waits up to 10000 ms for the process to exit. any becomes true even if that
                    // wait times out.
                    pr.WaitForExit(10000);
                    any = true;
                }
                catch (Exception ex) { Log.Error("结束 Photoshop", ex); }
            }
            return any;
        }
    }
}
