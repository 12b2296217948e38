/*
 * Launches a batch of up to 50 separate remote desktop client processes against one server, one
 * after another on a background task. Each batch is tracked in a shared dictionary keyed by server
 * id, so a second Start for the same server adds connections to the running batch instead of
 * starting another. A TCP probe checks the port before the first launch and before each later one.
 * After each launch the loop polls for the client exiting or showing an error dialog, and stops
 * the batch on the first failure. Optional steps press keys to pick a session entry, or close all
 * launched windows after 15 seconds, and callbacks report progress on a UI control.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    public static class RdpBatchManager
    {
        /// <summary>
        /// Guards Running; BatchTask uses its own locks, one on the instance and one on its Windows
        /// list.
        /// </summary>
        private static readonly object SyncLock = new object();
        /// <summary>
        /// Holds one batch per server id, compared without case. Start adds an entry and only
        /// RunInternal's finally block removes it, so an entry lasts for the whole background run.
        /// </summary>
        private static readonly Dictionary<string, BatchTask> Running
            = new Dictionary<string, BatchTask>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Substrings that mark a dialog from a client process as a connection failure.
        /// ScanErrorDialogs matches them ordinally, and only after ruling out trust prompts and
        /// progress text.
        /// </summary>
        private static readonly string[] FailKeywords = new[]
        {
            "无法", "失败", "拒绝", "错误", "密码", "凭据", "会话",
            "限制", "上限", "无效", "不存在", "找不到", "超时",
            "断开", "不是有效"
        };
        /// <summary>
        /// Substrings of status dialogs shown while a session is being set up. A dialog matching
        /// any of these is ignored even if it also contains a failure keyword.
        /// </summary>
        private static readonly string[] ProgressKeywords = new[]
        {
            "正在配置远程会话", "配置远程会话", "正在初始化远程会话",
            "正在初始化", "正在建立连接", "正在连接到", "正在登录到",
            "正在加载", "正在准备", "请稍候"
        };
        /// <summary>
        /// Minimum time between a launch and the session-skip keystrokes, counted from the launch
        /// itself rather than from the end of the interval wait.
        /// </summary>
        private const int AutoSkipDelayMs = 2500;
        /// <summary>
        /// Virtual key codes for Home, Down arrow and Enter, plus the key-up flag for keybd_event,
        /// all used by PressKey.
        /// </summary>
        private const byte VK_HOME = 0x24;
        private const byte VK_DOWN = 0x28;
        private const byte VK_RETURN = 0x0D;
        private const uint KEYEVENTF_KEYUP = 0x0002;

        /// <summary>
        /// Mutable state of one batch, shared by the starting thread, the background run,
        /// RequestCancel and SendSkipKeys. Count and the closed flag are guarded by a lock on the
        /// instance, and Windows by a lock on the list itself. Launched and CancelRequested are
        /// volatile so the loop sees updates without a lock.
        /// </summary>
        public sealed class BatchTask
        {
            private int _count;
            /// <summary>
            /// Recomputed by HasPending and true once Launched has reached the count; while it is
            /// true, AppendCount refuses to grow the batch.
            /// </summary>
            private bool _closed;
            public string ServerId = "";
            public string Host = "";
            public int Port = 3389;
            public int IntervalMs;
            public bool AutoCloseAfter15s;
            public bool AutoSkipSession;
            public volatile int Launched;
            public volatile bool CancelRequested;
            public readonly List<Process> Windows = new List<Process>();
            public int Count
            {
                get { lock (this) { return _count; } }
                set { lock (this) { _count = value; } }
            }
            /// <summary>
            /// Adds delta to the target count under the lock, clamps the result to 1..50 and
            /// returns the new total. It returns 0 and leaves the count unchanged when the batch is
            /// closed or cancelled, so the caller can report that nothing was appended. Example: 48
            /// plus 5 gives 50, not 53.
            /// </summary>
            public int AppendCount(int delta)
            {
                lock (this)
                {
                    if (_closed || CancelRequested) return 0;
                    _count = Math.Max(1, Math.Min(50, _count + delta));
                    return _count;
                }
            }
            /// <summary>还有连接待发起时为 true；否则不再接受追加。</summary>
            public bool HasPending()
            {
                // Checking and closing happen in one lock, so a racing AppendCount either lands
                // first and keeps the loop going, or is refused. An append can never be accepted
                // after the loop has decided to stop.
                lock (this) { _closed = Launched >= _count; return !_closed; }
            }
        }

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpString, int nMaxCount);
        [DllImport("user32.dll")]
        private static extern int GetWindowTextLength(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder lpClassName, int nMaxCount);
        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();
        /// <summary>
        /// Callback for window enumeration; returning false stops the enumeration early.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        private const int SW_RESTORE = 9;

        /// <summary>
        /// Blank ids are never reported as running.
        /// </summary>
        public static bool IsRunning(string serverId)
        {
            if (Net35.IsWhite(serverId)) return false;
            lock (SyncLock) { return Running.ContainsKey(serverId); }
        }

        /// <summary>
        /// Only sets the flag. The background loop sees it at its next check, closes the windows it
        /// opened and reports through onFinished. Nothing happens if no batch is running for the
        /// id.
        /// </summary>
        public static void RequestCancel(string serverId)
        {
            if (Net35.IsWhite(serverId)) return;
            lock (SyncLock)
            {
                BatchTask t;
                if (Running.TryGetValue(serverId, out t)) t.CancelRequested = true;
            }
        }

        /// <summary>
        /// Starts a new batch for the server, or adds count connections to the one already running.
        /// Both happen under SyncLock, so two calls for the same server cannot both create a task.
        /// The appended flag is true only for a successful append; a refused append returns the
        /// existing task with false and reports through onFailed. A new batch clamps count to 1..50
        /// and intervalMs to 300..2000 (100 becomes 300, 5000 becomes 2000), defaults the port to
        /// 3389 and runs on a pool thread.
        /// </summary>
        public static (BatchTask task, bool appended) Start(
            ServerEntry server, int count, int intervalMs,
            bool autoClose15s, bool autoSkipSession, string displayMode, Control ui,
            Action<BatchTask, string> onProgress,
            Action<BatchTask, string> onFailed,
            Action<BatchTask, string> onFinished)
        {
            BatchTask existing;
            BatchTask task;
            lock (SyncLock)
            {
                if (Running.TryGetValue(server.Id, out existing))
                {
                    var newTotal = existing.AppendCount(count);
                    if (newTotal == 0)
                    {
                        Post(ui, () => onFailed(existing, "当前批量任务已不再发起新连接，无法追加；请等待其结束后重新发起。"));
                        return (existing, false);
                    }
                    Post(ui, () => onProgress(existing,
                        string.Format("已追加 {0} 路连接到当前批量任务，当前共 {1} 路。", count, newTotal)));
                    return (existing, true);
                }
                task = new BatchTask
                {
                    ServerId = server.Id, Port = server.Port ?? 3389,
                    Count = Math.Max(1, Math.Min(50, count)),
                    IntervalMs = Math.Max(300, Math.Min(2000, intervalMs)),
                    AutoCloseAfter15s = autoClose15s,
                    AutoSkipSession = autoSkipSession,
                };
                // Registered before the background task starts, so a concurrent Start finds it and
                // appends rather than launching a second batch.
                Running[server.Id] = task;
                Task.Run(() => RunInternal(server, task, displayMode, ui, onProgress, onFailed, onFinished));
                return (task, false);
            }
        }

        /// <summary>
        /// Background body of a batch: a probe, then a loop that launches one client per pass,
        /// waits IntervalMs while polling for failures and may send session-skip keys. HasPending
        /// re-reads Count on each pass, so appends made during the run extend the loop. Each exit
        /// path ends with a report through onFailed or onFinished, and the finally block drops the
        /// task from Running.
        /// </summary>
        private static void RunInternal(
            ServerEntry server, BatchTask task, string displayMode, Control ui,
            Action<BatchTask, string> onProgress,
            Action<BatchTask, string> onFailed,
            Action<BatchTask, string> onFinished)
        {
            // Routes every callback through Post so it runs on the UI control's thread with this
            // task attached.
            void Report(Action<BatchTask, string> a, string s)
            { Post(ui, () => a(task, s)); }

            var host = PickHost(server);
            task.Host = host;
            var port = task.Port;
            try
            {
                Report(onProgress, string.Format("正在预检 {0}:{1} 端口连通性…", host, port));
                // A failed pre-check ends the batch before any client is started.
                var probe = ProbeTcp(host, port, 2000);
                if (!probe.ok)
                {
                    Report(onFailed, string.Format(
                        "预检失败：{0}:{1} —— {2}\r\n已终止本次批量连接（尚未打开任何窗口）。",
                        host, port, probe.error));
                    return;
                }
                Report(onProgress, string.Format("预检通过（{0}:{1}），开始串行发起连接…", host, port));
                // Removes .rdp files from earlier runs before this run writes new ones into the
                // same folder.
                PurgeOldBatchFiles();

                while (task.HasPending())
                {
                    if (task.CancelRequested)
                    {
                        CloseAll(task);
                        Report(onFinished, string.Format("已取消批量连接，并关闭本次已打开的 {0} 个窗口。", task.Windows.Count));
                        return;
                    }
                    // Launched counts the clients already started, so index is 1-based: with 2
                    // launched, this pass starts the third.
                    var index = task.Launched + 1;
                    var total = task.Count;
                    // The first launch relies on the probe just made. Each later launch re-probes
                    // with a shorter 1.5 s timeout, so an unreachable host stops the batch while
                    // the windows already open stay.
                    if (index > 1)
                    {
                        var recheck = ProbeTcp(host, port, 1500);
                        if (!recheck.ok)
                        {
                            Report(onFailed, string.Format(
                                "第 {0} 个连接发起前检测到 {1}:{2} —— {3}\r\n已立即终止后续连接任务（本次已打开 {4} 个窗口保留）。",
                                index, host, port, recheck.error, task.Launched));
                            return;
                        }
                    }
                    Process proc;
                    var batchFile = "";
                    try
                    {
                        // Each launch gets its own uniquely named .rdp file in the batch folder
                        // under the data directory.
                        batchFile = Path.Combine(AppPaths.DataDir, "batch", string.Format("batch_{0:N}.rdp", Guid.NewGuid()));
                        proc = RemoteService.LaunchRdpProcess(server, displayMode, batchFile);
                    }
                    catch (Exception ex)
                    {
                        Report(onFailed, string.Format(
                            "第 {0} 个连接启动失败：{1}\r\n已立即终止后续连接任务。", index, ex.Message));
                        return;
                    }
                    if (proc == null)
                    {
                        Report(onFailed, "无法启动远程桌面客户端（mstsc.exe），请确认系统包含远程桌面客户端。");
                        return;
                    }
                    // The process joins Windows before Launched is raised, so cancels, failure
                    // checks and SendSkipKeys from here on include it.
                    lock (task.Windows) { task.Windows.Add(proc); }
                    // Once Launched reaches Count, the next HasPending call ends the loop.
                    task.Launched = index;
                    var launchedAt = DateTime.UtcNow;
                    Report(onProgress, string.Format("第 {0}/{1} 个连接窗口已启动（{2}:{3}）", index, total, host, port));

                    // Waits IntervalMs in 200 ms steps, checking for a cancel before each sleep
                    // and for a failed client after it. With the 300 ms minimum this polls twice,
                    // at 200 and 400 ms, because waited only has to reach the interval.
                    var waited = 0;
                    while (waited < task.IntervalMs)
                    {
                        if (task.CancelRequested)
                        {
                            CloseAll(task);
                            Report(onFinished, string.Format("已取消批量连接，并关闭本次已打开的 {0} 个窗口。", task.Windows.Count));
                            return;
                        }
                        Thread.Sleep(200);
                        waited += 200;
                        var failed = CheckWindowsFailed(task, proc);
                        if (failed != null)
                        {
                            // Remaining uses the total read at the start of this pass, and kept
                            // excludes the failing launch. For example, failing on the third of 5
                            // reports 2 remaining and 2 kept.
                            Report(onFailed, string.Format(
                                "第 {0} 个连接失败：{1}\r\n已立即终止后续 {2} 个连接任务（本次已打开 {3} 个窗口保留）。",
                                index, failed, Math.Max(0, total - index), Math.Max(0, task.Launched - 1)));
                            return;
                        }
                    }
                    var failedAfter = CheckWindowsFailed(task, proc);
                    if (failedAfter != null)
                    {
                        Report(onFailed, string.Format(
                            "第 {0} 个连接失败：{1}\r\n已立即终止后续 {2} 个连接任务（本次已打开 {3} 个窗口保留）。",
                            index, failedAfter, Math.Max(0, total - index), Math.Max(0, task.Launched - 1)));
                        return;
                    }
                    // The keystrokes are sent on this thread, so the next launch waits until they
                    // are done.
                    if (task.AutoSkipSession && !task.CancelRequested)
                    {
                        Report(onProgress, string.Format("第 {0}/{1} 个：正在模拟按键跳过会话选择…", index, total));
                        AutoSkipSessionSelect(task, proc, index, launchedAt);
                    }
                }

                // Catches a cancel that arrived after the last launch, once the loop has already
                // exited.
                if (task.CancelRequested)
                {
                    CloseAll(task);
                    Report(onFinished, string.Format("已取消批量连接，并关闭本次已打开的 {0} 个窗口。", task.Windows.Count));
                    return;
                }

                // Keeps all windows open for 15 seconds, then closes them; a cancel during the
                // wait closes them at once. A countdown message is posted only when the rounded-up
                // seconds value changes.
                if (task.AutoCloseAfter15s)
                {
                    var endAt = DateTime.UtcNow.AddSeconds(15);
                    int lastShown = -1;
                    while (DateTime.UtcNow < endAt)
                    {
                        if (task.CancelRequested)
                        {
                            CloseAll(task);
                            Report(onFinished, "已取消自动关闭等待，并关闭本次批量窗口。");
                            return;
                        }
                        Thread.Sleep(200);
                        // Rounding up keeps the display at 15 until a full second has passed; 14.2
                        // s left still shows 15, and 0 appears only at the end.
                        var secLeft = Math.Max(0, (int)Math.Ceiling((endAt - DateTime.UtcNow).TotalSeconds));
                        if (secLeft != lastShown)
                        {
                            lastShown = secLeft;
                            Report(onProgress, string.Format(
                                "全部 {0} 个连接已启动，约 {1} 秒后自动关闭本次批量打开的所有窗口…", task.Count, secLeft));
                        }
                    }
                    CloseAll(task);
                    Report(onFinished, string.Format(
                        "全部 {0} 个连接已启动并保持 15 秒，现已自动关闭本次批量窗口。", task.Count));
                }
                else
                {
                    Report(onFinished, string.Format(
                        "批量连接完成：已成功启动 {0} 个独立 RDP 窗口（{1}:{2}）。", task.Count, host, port));
                }
            }
            catch (Exception ex)
            {
                Report(onFailed, "批量连接发生未预期错误：" + ex.Message);
            }
            finally
            {
                // Runs on every exit, including early returns and exceptions, so a later Start for
                // this server creates a fresh batch.
                lock (SyncLock) { Running.Remove(task.ServerId); }
            }
        }

        /// <summary>
        /// Uses Host2 when the entry's Extra sets defaultLine to netcom (compared without case) and
        /// Host2 is not blank. Otherwise it uses Host, turning null into an empty string.
        /// </summary>
        internal static string PickHost(ServerEntry s)
        {
            var extra = s.Extra ?? new Dictionary<string, object>();
            var isNetcom = extra.ContainsKey("defaultLine")
                && string.Equals(extra["defaultLine"]?.ToString(), "netcom", StringComparison.OrdinalIgnoreCase);
            if (isNetcom && !Net35.IsWhite(s.Host2)) return s.Host2;
            return s.Host ?? "";
        }

        /// <summary>
        /// Checks the port by opening a TCP connection within timeoutMs, returning ok with an empty
        /// error or false with a readable reason. DNS failures, refusals and socket timeouts get
        /// their own messages; any other exception returns its own message.
        /// </summary>
        internal static (bool ok, string error) ProbeTcp(string host, int port, int timeoutMs)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    var ar = client.BeginConnect(host, port, null, null);
                    // On timeout the using block disposes the client, which abandons the pending
                    // connect.
                    if (!ar.AsyncWaitHandle.WaitOne(timeoutMs))
                        return (false, "连接超时（端口未开放或无响应）");
                    client.EndConnect(ar);
                    return (true, "");
                }
            }
            catch (SocketException sex)
            {
                switch (sex.SocketErrorCode)
                {
                    case SocketError.HostNotFound:
                    case SocketError.TryAgain:
                    case SocketError.NoData:
                        return (false, "无法解析主机名（DNS 解析失败）");
                    case SocketError.ConnectionRefused:
                        return (false, "连接被拒绝（端口未开放或服务未监听）");
                    case SocketError.TimedOut:
                        return (false, "连接超时（端口未开放或无响应）");
                    default:
                        return (false, "网络错误：" + sex.Message);
                }
            }
            catch (Exception ex) { return (false, ex.Message); }
        }

        /// <summary>
        /// Returns a reason when the newest client has exited, or when any launched client shows a
        /// failure dialog; otherwise it returns null. Only the latest process is checked for exit,
        /// while dialogs are scanned across the whole batch. Errors from querying processes or
        /// windows are swallowed, so the check itself never ends a batch.
        /// </summary>
        private static string CheckWindowsFailed(BatchTask task, Process latest)
        {
            List<Process> snapshot;
            lock (task.Windows) { snapshot = task.Windows.ToList(); }
            try
            {
                latest.Refresh();
                if (latest.HasExited)
                    return "远程桌面客户端已退出，连接未能建立";
            }
            catch { }

            var pids = new HashSet<uint>();
            foreach (var p in snapshot)
            {
                // Reading Id can throw; such a process is simply left out of the scan.
                try { pids.Add((uint)p.Id); } catch { }
            }
            try
            {
                var bad = ScanErrorDialogs(pids);
                if (!Net35.IsWhite(bad))
                    return "远程桌面弹出了连接错误：" + bad;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Walks the top-level windows and returns the text of the first visible standard dialog
        /// (class #32770) that belongs to one of the given processes and looks like a failure.
        /// Returns null if none is found. The dialog text is its title plus the text of every child
        /// control. Dialogs about trust or certificates, yes/no questions and progress messages are
        /// skipped, so prompts and status are not counted as errors.
        /// </summary>
        private static string ScanErrorDialogs(HashSet<uint> processIds)
        {
            var hit = new System.Text.StringBuilder();
            EnumWindows((hWnd, _) =>
            {
                if (!IsWindowVisible(hWnd)) return true;
                uint owner;
                // The out value is the owning process id, which is matched against the batch's
                // processes.
                GetWindowThreadProcessId(hWnd, out owner);
                if (!processIds.Contains(owner)) return true;
                var cls = GetClassNameOf(hWnd);
                if (!string.Equals(cls, "#32770", StringComparison.Ordinal)) return true;
                var title = GetWindowTextOf(hWnd);
                var body = ReadChildTexts(hWnd);
                var text = Net35.IsWhite(title) ? body : (title + " " + body);
                if (Net35.IsWhite(text)) return true;
                if (text.IndexOf("信任", StringComparison.Ordinal) >= 0
                    || text.IndexOf("证书", StringComparison.Ordinal) >= 0
                    || text.IndexOf("是否", StringComparison.Ordinal) >= 0)
                    return true;
                if (IsProgressText(text)) return true;
                // Returning false stops the enumeration, so only one dialog's text is collected.
                if (IsFailureText(text)) { hit.Append(text.Trim()); return false; }
                return true;
            }, IntPtr.Zero);
            return hit.Length > 0 ? hit.ToString() : null;
        }

        private static bool IsProgressText(string t)
        {
            foreach (var k in ProgressKeywords)
                if (t.IndexOf(k, StringComparison.Ordinal) >= 0)
                    return true;
            return false;
        }

        private static bool IsFailureText(string t)
        {
            foreach (var k in FailKeywords)
                if (t.IndexOf(k, StringComparison.Ordinal) >= 0)
                    return true;
            return false;
        }

        /// <summary>
        /// Joins the texts of all non-blank child controls with spaces; EnumChildWindows also
        /// visits nested descendants.
        /// </summary>
        private static string ReadChildTexts(IntPtr hWnd)
        {
            var texts = new List<string>();
            EnumChildWindows(hWnd, (child, _) =>
            {
                var t = GetWindowTextOf(child);
                if (!Net35.IsWhite(t)) texts.Add(t);
                return true;
            }, IntPtr.Zero);
            return Net35.Join(" ", texts);
        }

        /// <summary>
        /// Waits until AutoSkipDelayMs has passed since launch, brings the client's main window
        /// forward, then presses Home, Down index-1 times and Enter. The n-th connection thus picks
        /// the n-th list entry; the third launch gets Home, Down, Down, Enter. If 2.5 s have
        /// already passed there is no wait. A missing window, a failed foreground switch or any
        /// exception skips the keys.
        /// </summary>
        private static void AutoSkipSessionSelect(BatchTask task, Process p, int index, DateTime launchedAt)
        {
            try
            {
                var elapsed = (int)(DateTime.UtcNow - launchedAt).TotalMilliseconds;
                var remaining = AutoSkipDelayMs - elapsed;
                while (remaining > 0)
                {
                    if (task.CancelRequested) return;
                    // Sleeps in slices so a cancel is noticed within 200 ms; the last slice may be
                    // shorter.
                    Thread.Sleep(Math.Min(200, remaining));
                    remaining -= 200;
                }
                if (task.CancelRequested) return;
                var main = WaitMainWindow(p, 4000);
                if (main == IntPtr.Zero) return;
                if (!ForceForeground(main)) return;
                PressKey(VK_HOME);
                for (int i = 1; i < index; i++) PressKey(VK_DOWN);
                PressKey(VK_RETURN);
            }
            catch { }
        }

        /// <summary>
        /// Presses Enter in each window of the server's running batch in turn, allowing up to 1.5 s
        /// for each main window to appear. Windows that cannot be brought to the foreground are
        /// skipped. Runs on the caller's thread and can block for several seconds.
        /// </summary>
        public static void SendSkipKeys(string serverId)
        {
            if (Net35.IsWhite(serverId)) return;
            BatchTask task;
            lock (SyncLock)
            {
                if (!Running.TryGetValue(serverId, out task)) return;
            }
            List<Process> procs;
            lock (task.Windows) { procs = task.Windows.ToList(); }
            foreach (var p in procs)
            {
                try
                {
                    var main = WaitMainWindow(p, 1500);
                    if (main == IntPtr.Zero) continue;
                    if (!ForceForeground(main)) continue;
                    PressKey(VK_RETURN);
                }
                catch { }
            }
        }

        /// <summary>
        /// Polls every 200 ms, up to timeoutMs, for the process's main window handle. Returns zero
        /// if the process exits or never shows one. Refresh is needed because Process caches
        /// MainWindowHandle.
        /// </summary>
        private static IntPtr WaitMainWindow(Process p, int timeoutMs)
        {
            for (int t = 0; t < timeoutMs; t += 200)
            {
                try
                {
                    p.Refresh();
                    if (p.HasExited) return IntPtr.Zero;
                    var main = p.MainWindowHandle;
                    if (main != IntPtr.Zero) return main;
                }
                catch { }
                Thread.Sleep(200);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Sends key down and key up for one virtual key to the focused window, with pauses so the
        /// target can handle each press.
        /// </summary>
        private static void PressKey(byte vk)
        {
            keybd_event(vk, 0, 0, UIntPtr.Zero);
            Thread.Sleep(30);
            keybd_event(vk, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
            Thread.Sleep(120);
        }

        /// <summary>
        /// Restores hWnd, brings it to the foreground and reports whether it really became the
        /// foreground window. If another thread owns the current foreground window, this thread's
        /// input is attached to it for the attempt, because Windows limits which threads may change
        /// the foreground. The attachment is undone in finally. A second SetForegroundWindow is
        /// tried after 50 ms if the first did not take.
        /// </summary>
        private static bool ForceForeground(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero) return false;
            try
            {
                var currentFg = GetForegroundWindow();
                if (currentFg == hWnd) return true;
                uint fgProcessId;
                var curThreadId = GetCurrentThreadId();
                uint fgThreadId = GetWindowThreadProcessId(GetForegroundWindow(), out fgProcessId);
                var attached = false;
                if (fgThreadId != 0 && fgThreadId != curThreadId)
                {
                    attached = AttachThreadInput(curThreadId, fgThreadId, true);
                }
                try
                {
                    ShowWindow(hWnd, SW_RESTORE);
                    SetForegroundWindow(hWnd);
                    if (GetForegroundWindow() != hWnd)
                    {
                        Thread.Sleep(50);
                        SetForegroundWindow(hWnd);
                    }
                }
                finally
                {
                    if (attached) AttachThreadInput(curThreadId, fgThreadId, false);
                }
                return GetForegroundWindow() == hWnd;
            }
            catch { return false; }
        }

        /// <summary>
        /// Copies the list under the lock so that closing, which can take 2 s per process, does not
        /// hold the lock.
        /// </summary>
        private static void CloseAll(BatchTask task)
        {
            List<Process> snapshot;
            lock (task.Windows) { snapshot = task.Windows.ToList(); }
            foreach (var p in snapshot)
                CloseWindow(p);
        }

        /// <summary>
        /// Asks the client to close through its main window, waits up to 2 s and kills it if it is
        /// still running; any error along the way also leads to Kill.
        /// </summary>
        private static void CloseWindow(Process p)
        {
            try
            {
                p.Refresh();
                if (p.HasExited) return;
                if (p.MainWindowHandle != IntPtr.Zero)
                    p.CloseMainWindow();
                if (!p.WaitForExit(2000))
                {
                    try { p.Kill(); } catch { }
                }
            }
            catch
            {
                try { p.Kill(); } catch { }
            }
        }

        /// <summary>
        /// Deletes .rdp files in the batch folder last written more than an hour ago. Files that
        /// can't be read or deleted are skipped.
        /// </summary>
        private static void PurgeOldBatchFiles()
        {
            try
            {
                var batchDir = Path.Combine(AppPaths.DataDir, "batch");
                if (!Directory.Exists(batchDir)) return;
                foreach (var f in Directory.GetFiles(batchDir, "*.rdp"))
                {
                    try
                    {
                        var age = DateTime.Now - File.GetLastWriteTime(f);
                        if (age > TimeSpan.FromHours(1))
                            File.Delete(f);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs the action on the control's thread: queued with BeginInvoke from other threads,
        /// called directly when already on it. It is dropped when the control is null or disposed,
        /// and errors from posting or from a direct call are swallowed.
        /// </summary>
        private static void Post(Control ui, Action a)
        {
            try
            {
                if (ui == null || ui.IsDisposed) return;
                if (ui.InvokeRequired) ui.BeginInvoke(a);
                else a();
            }
            catch { }
        }

        private static string GetWindowTextOf(IntPtr h)
        {
            int len = GetWindowTextLength(h);
            if (len <= 0) return "";
            // The buffer holds the text plus its terminating null.
            var sb = new System.Text.StringBuilder(len + 1);
            GetWindowText(h, sb, sb.Capacity);
            return sb.ToString();
        }

        private static string GetClassNameOf(IntPtr h)
        {
            // Window class names are limited to 256 characters, so a fixed buffer is enough.
            var sb = new System.Text.StringBuilder(256);
            GetClassName(h, sb, sb.Capacity);
            return sb.ToString();
        }
    }
}
