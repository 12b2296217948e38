/*
 * Checks that RemoteService writes .rdp files and starts the ssh, sftp, explorer and mstsc
 * executables found first on PATH, and that RdpBatchManager probes, launches, refuses and cancels
 * batches. Each test gets a fresh client log from UseClientStubs and reads it through Started,
 * where every start is a line holding the executable name, " pid=" and its bracketed arguments.
 * Waits poll that log while pumping messages, because clients start asynchronously. Dispose kills
 * every process the log recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;
using Xunit;
using static ShortcutToolkit.Tests.TestSupport;

namespace ShortcutToolkit.Tests
{
    public class RemoteTests : IDisposable
    {
        /// <summary>
        /// A field initializer, so each test instance (xUnit builds one per test) gets its own
        /// empty log, and Started never sees another test's clients.
        /// </summary>
        private readonly string _log = UseClientStubs();

        public void Dispose()
        {
            // The pid is the text after " pid=" up to the next space, so "mstsc.exe pid=412 args:
            // [x]" yields 412; a process that already exited makes Kill or GetProcessById throw,
            // which is ignored.
            foreach (var l in File.ReadAllLines(_log).Where(x => x.Contains(" pid=")))
                try { System.Diagnostics.Process.GetProcessById(int.Parse(l.Split(new[] { " pid=" }, 2, StringSplitOptions.None)[1].Split(' ')[0])).Kill(); } catch { }
        }

        private string[] Started(string exe) { return File.ReadAllLines(_log).Where(l => l.Contains(" " + exe + " pid=")).ToArray(); }

        private static void WaitFor(Func<bool> done) { PumpUntil(done, 10000); }

        [Fact]
        public void RdpConnectWritesRdpFileAndStartsClient()
        {
            // With defaultLine set to "netcom" the address must come from Host2, so the asserted
            // "full address" names line-b, not line-a, with the custom port 3390.
            var e = new ServerEntry { Host = "line-a", Host2 = "line-b", Port = 3390, User = "admin", Password = "pw" };
            e.Extra["defaultLine"] = "netcom";
            // The "sub" folder does not exist yet, so a successful read below shows
            // LaunchRdpProcess creates the file's directory.
            var file = Path.Combine(TempDir(), "sub", "a.rdp");
            var p = RemoteService.LaunchRdpProcess(e, "全屏", file);
            try
            {
                // Read as UTF-16, the encoding the .rdp file is expected to use.
                var rdp = File.ReadAllText(file, Encoding.Unicode);
                Assert.Contains("full address:s:line-b:3390", rdp);
                Assert.Contains("username:s:admin", rdp);
                // The display-mode argument passed at launch is what yields screen mode id 2.
                Assert.Contains("screen mode id:i:2", rdp);
                Assert.Contains("password 51:b:", rdp);
                Assert.Contains("authentication level:i:2", rdp);
                WaitFor(() => Started("mstsc.exe").Length == 1);
                Assert.Contains("[" + file + "]", Started("mstsc.exe")[0]);
                Assert.False(p.HasExited);
            }
            finally { p.Dispose(); }
        }

        [Fact]
        public void SshSftpAndFtpStartTheirClientsWithUserHostAndPort()
        {
            var e = new ServerEntry { Host = "box", Proto = "ssh", User = "root" };
            RemoteService.LaunchSsh(e);
            RemoteService.LaunchSftp(new ServerEntry { Host = "box", Proto = "sftp", Port = 2022 });
            RemoteService.LaunchFtp(new ServerEntry { Host = "box", Proto = "ftp", User = "up" });
            // The three launches are only known to have started once the summed count reaches 3.
            WaitFor(() => Started("ssh.exe").Length + Started("sftp.exe").Length + Started("explorer.exe").Length == 3);
            Assert.EndsWith("args: [-p] [22] [root@box]", Started("ssh.exe")[0]);
            Assert.EndsWith("args: [-P] [2022] [box]", Started("sftp.exe")[0]);
            Assert.EndsWith("args: [ftp://up@box:21/]", Started("explorer.exe")[0]);
        }

        private (RdpBatchManager.BatchTask task, List<string> failed, List<string> finished, List<string> progress) Batch(int port, int count, int interval, bool autoClose = false, string id = null)
        {
            var e = new ServerEntry { Host = "127.0.0.1", Port = port };
            if (id != null) e.Id = id;
            List<string> failed = new List<string>(), finished = new List<string>(), progress = new List<string>();
            var r = RdpBatchManager.Start(e, count, interval, autoClose, false, "窗口", new Control(),
                (t, m) => { lock (progress) progress.Add(m); }, (t, m) => failed.Add(m), (t, m) => finished.Add(m));
            return (r.task, failed, finished, progress);
        }

        [Fact]
        public void BatchOfTwoAgainstListenerStartsTwoClients()
        {
            var listener = Listen();
            var b = Batch(listener.Port(), 2, 300);
            WaitFor(() => b.finished.Count + b.failed.Count > 0);
            Assert.Empty(b.failed);
            Assert.Contains("已成功启动 2 个独立 RDP 窗口", b.finished[0]);
            Assert.Equal(2, Started("mstsc.exe").Length);
            listener.Stop();
        }

        [Fact]
        public void BatchAgainstClosedPortFailsAtProbeWithNoClient()
        {
            // FreePort returns a port nobody listens on, so the pre-connection probe fails.
            var b = Batch(FreePort(), 2, 300);
            WaitFor(() => b.failed.Count > 0);
            Assert.Contains("预检失败", b.failed[0]);
            // Gives any late client start time to reach the log before asserting none happened.
            Thread.Sleep(300);
            Assert.Empty(Started("mstsc.exe"));
        }

        [Fact]
        public void AppendDuringAutoCloseWaitIsRefusedNotReportedAsLaunched()
        {
            var listener = Listen();
            // autoClose is true, so after launching the batch stays alive waiting, which is the
            // window the append must hit.
            var b = Batch(listener.Port(), 1, 300, true);
            WaitFor(() => { lock (b.progress) return b.progress.Any(m => m.StartsWith("全部 1 个连接已启动")); });
            // Same ServerId as the running batch, so this is an append; it must fail with a single
            // message and start no second client.
            var more = Batch(listener.Port(), 2, 300, true, b.task.ServerId);
            Assert.Contains("无法追加", more.failed.Single());
            RdpBatchManager.RequestCancel(b.task.ServerId);
            WaitFor(() => b.finished.Count > 0);
            Assert.Single(Started("mstsc.exe"));
            listener.Stop();
        }

        [Fact]
        public void CancelClosesTheWindowsOfTheBatch()
        {
            var listener = Listen();
            // Five launches 2000 ms apart keep the batch running long enough to cancel after the
            // first progress message.
            var b = Batch(listener.Port(), 5, 2000);
            WaitFor(() => { lock (b.progress) return b.progress.Any(m => m.StartsWith("第 1/5")); });
            Assert.True(RdpBatchManager.IsRunning(b.task.ServerId));
            RdpBatchManager.RequestCancel(b.task.ServerId);
            WaitFor(() => b.finished.Count > 0);
            Assert.Contains("已取消批量连接", b.finished[0]);
            // Cancel must end every window process it launched, not only stop further launches.
            Assert.True(b.task.Windows.All(p => p.HasExited));
            Assert.False(RdpBatchManager.IsRunning(b.task.ServerId));
            listener.Stop();
        }
    }
}
