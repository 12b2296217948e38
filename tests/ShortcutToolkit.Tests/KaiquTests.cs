using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ShortcutToolkit.Forms;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;
using Xunit;
using static ShortcutToolkit.Tests.TestSupport;

namespace ShortcutToolkit.Tests
{
    public class KaiquTests
    {
        private static readonly string Template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "template");

        public KaiquTests() { ClearData(); }

        private static string Read(string file) { return File.ReadAllText(file, KaiquPortService.Gbk); }

        [Fact]
        public void SavedConfigShowsAgainOnNextStart()
        {
            using (var f = new KaiquForm())
            {
                f.Show();
                Assert.Equal("夏天传奇", Get<TextBox>(f, "_zoneName").Text);
                Get<TextBox>(f, "_zoneName").Text = "春天传奇";
                Get<NumericUpDown>(f, "_maxOnline").Value = 3000;
                Call(f, "SaveCfg");
            }
            using (var f = new KaiquForm())
            {
                f.Show();
                Assert.Equal("春天传奇", Get<TextBox>(f, "_zoneName").Text);
                Assert.Equal(3000, Get<NumericUpDown>(f, "_maxOnline").Value);
                Assert.Equal("7000", Get<TextBox>(f, "_loginPort").Text);
            }
        }

        [Fact]
        public void FormDetectsTemplatePlansZonesAndMakesThem()
        {
            var output = TempDir();
            using (var f = new KaiquForm())
            {
                f.Show();
                Get<TextBox>(f, "_template").Text = Template;
                Get<TextBox>(f, "_outputRoot").Text = output;
                Get<TextBox>(f, "_loginPort").Text = "47000";
                Get<TextBox>(f, "_serverIp").Text = "127.0.0.2";
                var log = Get<TextBox>(f, "_log");
                Call(f, "DetectEngine", true);
                PumpUntil(() => log.Text.Contains("引擎识别"));
                Assert.Contains("引擎识别：HGE；模板端口基准 7000，识别端口 11 个。", log.Text);
                Call(f, "AddPartition", true);
                Call(f, "AddPartition", true);
                var rows = Get<DataGridView>(f, "_batchGrid").Rows.Cast<DataGridViewRow>().ToList();
                Assert.Equal(new[] { "47000", "47001" }, rows.Select(r => Convert.ToString(r.Cells["login"].Value)));
                Assert.Equal("HGE", rows[0].Cells["engine"].Value);
                Call(f, "RunKaiqu");
                PumpUntil(() => log.Text.Contains("开区完成"));
                Assert.Contains("开区完成：生成 2 个，跳过 0 个，失败 0 个。", log.Text);
                var zone2 = Convert.ToString(rows[1].Cells["path"].Value);
                var gate = Read(Path.Combine(zone2, "LoginGate", "Config.ini"));
                Assert.Contains("GatePort=47001", gate);
                Assert.Contains("ServerPort=45501", gate);
                Assert.Contains("PublicAddr=127.0.0.2", gate);
                Assert.Contains("ServerAddr=127.0.0.1", gate);
                var setup = Read(Path.Combine(zone2, "Mir200", "!Setup.txt"));
                Assert.Contains("ServerName=夏天传奇02区", setup);
                Assert.Contains("LogServerPort=50001", setup);
                Assert.True(File.Exists(Path.Combine(zone2, "Data", "Prguse.wil")));
                Assert.Equal(KaiquPortService.ParseTemplate(zone2).AllPorts, KaiquPortService.ParseTemplate(Template).AllPorts.Select(p => p + 40001));
            }
        }

        [Fact]
        public void ExistingZoneFolderIsSkippedUnlessOverwrite()
        {
            var dir = TempDir();
            File.WriteAllText(Path.Combine(dir, "keep.txt"), "x");
            var jobs = new List<KaiquJob> { new KaiquJob { ZoneName = "01区", TargetDir = dir, LoginListPort = 7000 } };
            var r = KaiquService.RunBatch(jobs, Template, 7000, 1, false, null, null);
            Assert.Equal(1, r.Skipped);
            Assert.False(Directory.Exists(Path.Combine(dir, "Mir200")));
            Assert.Equal(1, KaiquService.RunBatch(jobs, Template, 7000, 1, true, null, null).Done);
            Assert.True(File.Exists(Path.Combine(dir, "Mir200", "!Setup.txt")));
        }

        [Fact]
        public void AllocateSkipsListenerReservedAndEarlierZonesOnlyWithAutoSkip()
        {
            var listener = Listen();
            int l = listener.Port();
            var ports = new MirPortSet { LoginListPort = 7000, AllPorts = new List<int> { 7000, 7100 } };
            var skip = KaiquPortService.AllocatePlans(ports, l, 2, 1, (l + 1).ToString(), true);
            Assert.Equal(new[] { l + 2, l + 3 }, skip.Select(p => p.LoginPort));
            Assert.All(skip, p => Assert.Equal("可用", p.StatusText));
            var keep = KaiquPortService.AllocatePlans(ports, l, 2, 1, (l + 1).ToString(), false);
            Assert.Equal(new[] { l, l + 1 }, keep.Select(p => p.LoginPort));
            Assert.Contains("占用", keep[0].StatusText);
            Assert.Contains("预留", keep[1].StatusText);
            listener.Stop();
        }

        [Fact]
        public void ReservedPortsTakeItemsRangesAndSystemPortsIgnoringBadItems()
        {
            var r = KaiquPortService.BuildReservedPorts("8000-8002;7100;abc;9-x;5-3");
            Assert.Subset(r, new HashSet<int> { 0, 80, 1024, 7100, 8000, 8001, 8002 });
            Assert.Equal(1025 + 4, r.Count);
        }

        [Fact]
        public void LfPlansMoveByThousandOnAnyMappedPortAndFailPastLastPort()
        {
            var log = new List<string>();
            var plans = LfKaiquPortService.PlanZones(41000, 2, 2, "42601", log.Add, KaiquPortService.ParseTemplate(Template));
            Assert.Equal(new[] { 41000, 43000 }, plans.Select(p => p.BasePort));
            var q = plans[1].Ports;
            Assert.Equal(new[] { 43100, 43200, 43201, 43700, 43600 }, new[] { q.SelGateGatePort, q.RunGateGatePorts[0], q.RunGateGatePorts[1], q.M2GatePort, q.DbServerPort });
            Assert.Contains("顺延", Assert.Single(log));
            Assert.Null(LfKaiquPortService.PlanZones(65000, 1, 1, "", null));
        }

        [Fact]
        public void LfBatchWritesPlannedPortsInSeparateBlocksSkipsBigResourcesAndWritesSetup()
        {
            var root = TempDir();
            var plans = LfKaiquPortService.PlanZones(51000, 2, 2, "", null, KaiquPortService.ParseTemplate(Template));
            var jobs = plans.Select((p, i) => new KaiquJob { ZoneName = "LF区", TargetDir = Path.Combine(root, "z" + i), ZoneIndex = i, LoginListPort = p.BasePort,
                SkipBigResources = true, MaxOnline = 3000, AutoStartDelay = 120, ServerIp = "127.0.0.3" }).ToList();
            Assert.Equal(2, LfKaiquService.RunBatch(jobs, plans, Template, false, null).Done);
            var zones = jobs.Select(j => KaiquPortService.ParseTemplate(j.TargetDir)).ToList();
            Assert.Empty(zones[0].AllPorts.Intersect(zones[1].AllPorts));
            Assert.All(zones[1].AllPorts, p => Assert.InRange(p, 52000, 52999));
            Func<string, int> port = k => zones[1].Entries.Single(e => e.Dir + "/" + e.Key == k).Port;
            var q = plans[1].Ports;
            Assert.Equal(new[] { 52000, q.SelGateGatePort, q.RunGateGatePorts[0], q.RunGateGatePorts[1], q.M2GatePort, q.M2GatePort, q.DbServerPort, q.DbServerPort },
                new[] { "LoginGate/GatePort", "SelGate/GatePort", "RunGate/GatePort1", "RunGate/GatePort2", "Mir200/GatePort", "RunGate/ServerPort", "DBServer/ServerPort", "Mir200/DBPort" }.Select(port));
            Assert.Equal(port("LoginSrv/ServerPort"), port("Mir200/IDSPort"));
            Assert.Equal(port("LoginSrv/GatePort"), port("LoginGate/ServerPort"));
            Assert.Equal(port("DBServer/GatePort"), port("SelGate/ServerPort"));
            Assert.False(File.Exists(Path.Combine(jobs[1].TargetDir, "Data", "Prguse.wil")));
            var setup = Read(Path.Combine(jobs[1].TargetDir, "Mir200", "!Setup.txt"));
            Assert.Contains("UserFull=3000", setup);
            Assert.Contains("AutoStartDelayTime=180", setup);
            Assert.Contains("GateCount=2", Read(Path.Combine(jobs[1].TargetDir, "RunGate", "Config.ini")));
        }

        [Fact]
        public void ZoneControllerStartsAndStopZoneEndsIt()
        {
            var dir = TempDir();
            Assert.Contains("没有控制器", KaiquService.StartController(dir, null).Message);
            var exe = Path.Combine(dir, "GameCenter.exe");
            File.Copy(Path.Combine(Repo, "stubs", "bin", "mirserver"), exe);
            var log = new List<string>();
            Assert.Equal(1, KaiquService.StartBatch(new List<string> { dir }, log.Add).Done);
            var p = Process.GetProcessById(int.Parse(System.Text.RegularExpressions.Regex.Match(log[0], @"PID (\d+)").Groups[1].Value));
            Thread.Sleep(200);
            Assert.False(p.HasExited);
            Assert.Equal(1, KaiquService.StopZone(dir, null).Done);
            Assert.True(p.WaitForExit(5000));
        }

        [Fact]
        public void ExportWritesCsvWithHeader()
        {
            var file = Path.Combine(TempDir(), "plan.csv");
            KaiquService.ExportPlan(file, new List<KaiquJob> { new KaiquJob { ZoneName = "一区,新", TargetDir = "/srv/mir_01", LoginListPort = 7000, ServerIp = "127.0.0.1" } });
            Assert.Equal(new[] { "区名,目录,登录端口,IP", "\"一区,新\",/srv/mir_01,7000,127.0.0.1" }, File.ReadAllLines(file));
        }
    }
}
