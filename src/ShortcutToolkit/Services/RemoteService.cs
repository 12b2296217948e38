/*
 * Starts remote clients for a ServerEntry, each addressed to the host chosen by
 * RdpBatchManager.PickHost with the entry's port. RDP goes through a .rdp file written under
 * DataDir; SSH, SFTP and FTP go through command lines. Start turns any launch failure into an
 * InvalidOperationException naming the executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    /// <summary>启动远程客户端：mstsc.exe（写 .rdp 文件）、OpenSSH 的 ssh.exe / sftp.exe、explorer.exe 打开 FTP。</summary>
    public static class RemoteService
    {
        public static void LaunchRdp(ServerEntry server, string displayMode)
        {
            // Colons are replaced because Windows file names cannot hold them; host srv1 on port
            // 3389 gives srv1_3389.rdp.
            var name = (RdpBatchManager.PickHost(server) + "_" + server.PortStr).Replace(':', '_');
            LaunchRdpProcess(server, displayMode, Path.Combine(AppPaths.DataDir, "rdp", name + ".rdp"));
        }

        public static Process LaunchRdpProcess(ServerEntry server, string displayMode, string rdpFile)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(rdpFile));
            var lines = new List<string>
            {
                "full address:s:" + RdpBatchManager.PickHost(server) + ":" + server.PortStr,
                "username:s:" + (server.User ?? ""),
                "screen mode id:i:" + (displayMode == "全屏" ? "2" : "1"),
                "prompt for credentials:i:0",
                "authentication level:i:2"
            };
            if (!string.IsNullOrEmpty(server.Password))
            {
                // Encrypted with DPAPI under the current user as the password 51 field takes it,
                // then written as uppercase hex.
                var blob = ProtectedData.Protect(Encoding.Unicode.GetBytes(server.Password), null, DataProtectionScope.CurrentUser);
                lines.Add("password 51:b:" + blob.ToHex().ToUpperInvariant());
            }
            File.WriteAllLines(rdpFile, lines, Encoding.Unicode);
            return Start("mstsc.exe", "\"" + rdpFile + "\"");
        }

        public static void LaunchSsh(ServerEntry server)
        {
            Start("ssh.exe", string.Format("-p {0} {1}", server.PortStr, Target(server)));
        }

        public static void LaunchSftp(ServerEntry server)
        {
            // sftp takes the port with upper-case -P, unlike ssh's -p.
            Start("sftp.exe", string.Format("-P {0} {1}", server.PortStr, Target(server)));
        }

        public static void LaunchFtp(ServerEntry server)
        {
            Start("explorer.exe", string.Format("ftp://{0}:{1}/", Target(server), server.PortStr));
        }

        private static string Target(ServerEntry server)
        {
            var host = RdpBatchManager.PickHost(server);
            // A blank user gives just the host; otherwise the trimmed user is prefixed as
            // user@host.
            return Net35.IsWhite(server.User) ? host : server.User.Trim() + "@" + host;
        }

        private static Process Start(string exe, string args)
        {
            try
            {
                return Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false });
            }
            catch (Exception ex)
            {
                // The caught exception is kept as the inner exception.
                throw new InvalidOperationException(string.Format("无法启动 {0}：{1}", exe, ex.Message), ex);
            }
        }
    }
}
