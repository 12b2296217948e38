using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;
using Xunit;
using static ShortcutToolkit.Tests.TestSupport;

namespace ShortcutToolkit.Tests
{
    /// <summary>Runs stubs/cloud_server.py on a free loopback port for the tests of this class.</summary>
    public sealed class CloudServerFixture : IDisposable
    {
        public readonly string Url, DataFile = Path.Combine(TempDir(), "cloud.json");
        private readonly Process _server;

        public CloudServerFixture()
        {
            int port = FreePort();
            Url = "http://127.0.0.1:" + port;
            _server = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" {1} \"{2}\"", Path.Combine(Repo, "stubs", "cloud_server.py"), port, DataFile)) { UseShellExecute = false });
            PumpUntil(() => { try { using (var c = new System.Net.Sockets.TcpClient("127.0.0.1", port)) return true; } catch { return false; } });
        }

        public void Dispose() { _server.Kill(); }
    }

    public class CloudTests : IClassFixture<CloudServerFixture>
    {
        private readonly CloudServerFixture _fx;

        public CloudTests(CloudServerFixture fx) { _fx = fx; ClearData(); }

        private (CloudAuth auth, CloudSync sync) Client(string email, string pwd)
        {
            var auth = new CloudAuth();
            auth.Config.ServerUrl = _fx.Url;
            Assert.Equal((true, ""), auth.Login(email, pwd));
            var sync = new CloudSync(auth);
            Assert.Equal((true, ""), sync.LoadCloudServers(pwd, email));
            return (auth, sync);
        }

        [Fact]
        public void SavedServersLoadOnSecondClientWithPasswordsAndLeaveEncrypted()
        {
            var a = Client("a@test", "cloud-pw");
            a.sync.CloudServers.Add(new ServerEntry { Host = "h1", Port = 3389, User = "admin", Password = "host-secret" });
            Assert.Equal((true, ""), a.sync.SaveCloudServers("cloud-pw", "a@test"));
            Assert.DoesNotContain("host-secret", File.ReadAllText(_fx.DataFile));
            var b = Client("a@test", "cloud-pw");
            var s = b.sync.CloudServers.Single();
            Assert.Equal(new[] { "h1", "3389", "admin", "host-secret" }, new[] { s.Host, s.PortStr, s.User, s.Password });
        }

        [Fact]
        public void UploadOneReplacesSameHostAndPortAndUploadAllReplacesList()
        {
            var a = Client("b@test", "pw");
            Assert.True(a.sync.UploadAllServers(new[] { new ServerEntry { Host = "h1" }, new ServerEntry { Host = "h2" } }.ToList(), "pw", "b@test").ok);
            Assert.True(a.sync.UploadSingleServer(new ServerEntry { Host = "h1", User = "new" }, "pw", "b@test").ok);
            Assert.True(a.sync.UploadSingleServer(new ServerEntry { Host = "h1", Port = 3390 }, "pw", "b@test").ok);
            var b = Client("b@test", "pw");
            Assert.Equal(new[] { "h1:3389:new", "h2:3389:", "h1:3390:" }, b.sync.CloudServers.Select(s => s.Host + ":" + s.PortStr + ":" + s.User));
        }

        [Fact]
        public void WrongPasswordIsRefusedAndHistoryListsEachLogin()
        {
            var a = Client("c@test", "right");
            var bad = new CloudAuth();
            Assert.Equal((false, "密码错误"), bad.Login("c@test", "wrong"));
            Client("c@test", "right");
            var (ok, msg, res) = a.auth.GetAuditLog(1, 10);
            Assert.True(ok, msg);
            Assert.Equal(new[] { "login:success", "login:failed", "register:success" }, res.items.Select(i => i.action + ":" + i.result));
            Assert.Equal("密码错误", res.items[1].fail_reason);
            Assert.Equal("127.0.0.1", res.items[0].ip_address);
        }
    }
}
