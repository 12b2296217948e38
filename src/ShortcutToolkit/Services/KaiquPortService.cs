/*
 * Finds every port setting in a game-server template and plans shifted port sets for new zones.
 * ParseTemplate scans the ini/txt files of the known server folders and records each port line
 * plus the LoginGate GatePort. AllocatePlans asks BuildPlan for one plan per zone; each plan
 * shifts all template ports by one offset and checks them against listening ports, reserved ports
 * and earlier zones. KaiquService reuses ConfigFiles, KeyValue and TryPort, so it rewrites exactly
 * the lines parsed here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;

namespace ShortcutToolkit.Services
{
    /// <summary>模板里识别出的端口。</summary>
    public class MirPortSet
    {
        /// <summary>LoginGate 面向客户端的端口（GatePort）。</summary>
        public int LoginListPort;
        /// <summary>
        /// Distinct values, sorted in ascending order once parsing ends.
        /// </summary>
        public List<int> AllPorts = new List<int>();
        /// <summary>每个端口项：所在目录、键名、端口。</summary>
        public List<(string Dir, string Key, int Port)> Entries = new List<(string, string, int)>();
    }

    /// <summary>
    /// One zone's shifted ports, with the subsets that are in use now or reserved (values over
    /// 65535 count as reserved) and a short status text.
    /// </summary>
    public class KaiquPortPlan
    {
        public int LoginPort;
        public List<int> Ports = new List<int>();
        public string PortSummary = "";
        public string StatusText = "";
        public List<int> UsedPorts = new List<int>();
        public List<int> ReservedPorts = new List<int>();
    }

    /// <summary>通用引擎的端口规划：分区端口 = 模板端口 + (分区登录端口 - 模板登录端口)。</summary>
    public static class KaiquPortService
    {
        /// <summary>模板中的服务端目录，端口都写在这些目录顶层的 ini/txt 配置里。</summary>
        internal static readonly string[] ServerDirs = { "LoginGate", "SelGate", "RunGate", "LoginSrv", "DBServer", "Mir200", "LogServer" };
        /// <summary>传奇服务端配置使用的中文代码页 GBK (936)。</summary>
        internal static readonly Encoding Gbk = Encoding.GetEncoding(936);
        /// <summary>
        /// Groups: 1 = indent, 2 = key, 3 = '=' with its spacing, 4 = value without trailing
        /// spaces. For "  GatePort = 7000 " they are "  ", "GatePort", " = ", "7000". Keys cannot
        /// contain ';', '#' or '[', so comment and section lines do not match.
        /// </summary>
        internal static readonly Regex KeyValue = new Regex(@"^(\s*)([^=;#\[]+?)(\s*=\s*)(.*?)\s*$");
        /// <summary>
        /// Matches "GatePort" and "ServerPort2" in any case, but not "PortNum".
        /// </summary>
        private static readonly Regex PortKey = new Regex(@"Port\d*$", RegexOptions.IgnoreCase);

        internal static IEnumerable<string> ConfigFiles(string root)
        {
            foreach (var d in ServerDirs)
            {
                var dir = Path.Combine(root, d);
                // A missing server folder is skipped, and only files directly inside each folder
                // are read.
                if (!Directory.Exists(dir)) continue;
                foreach (var f in Directory.GetFiles(dir))
                {
                    var ext = Path.GetExtension(f).ToLowerInvariant();
                    if (ext == ".ini" || ext == ".txt") yield return f;
                }
            }
        }

        /// <summary>键名以 Port（可带序号）结尾、值为 1~65535 的行是端口项。</summary>
        internal static bool TryPort(Match m, out int port)
        {
            // The whole value must be an integer, so "7000 ;note" is not treated as a port.
            return int.TryParse(m.Groups[4].Value, out port) && port > 0 && port <= 65535 && PortKey.IsMatch(m.Groups[2].Value);
        }

        public static MirPortSet ParseTemplate(string dir)
        {
            var set = new MirPortSet();
            foreach (var f in ConfigFiles(dir))
            {
                var program = Path.GetFileName(Path.GetDirectoryName(f));
                bool loginGate = string.Equals(program, "LoginGate", StringComparison.OrdinalIgnoreCase);
                foreach (var line in File.ReadAllLines(f, Gbk))
                {
                    var m = KeyValue.Match(line);
                    int port;
                    if (!m.Success || !TryPort(m, out port)) continue;
                    // AllPorts keeps each value once, while Entries keeps every line, duplicates
                    // included.
                    if (!set.AllPorts.Contains(port)) set.AllPorts.Add(port);
                    set.Entries.Add((program, m.Groups[2].Value, port));
                    // The first GatePort in LoginGate wins. If there is none, LoginListPort stays
                    // 0, and BuildPlan's offset then equals the zone's login port.
                    if (loginGate && set.LoginListPort == 0 && string.Equals(m.Groups[2].Value, "GatePort", StringComparison.OrdinalIgnoreCase))
                        set.LoginListPort = port;
                }
            }
            set.AllPorts.Sort();
            return set;
        }

        public static List<KaiquPortPlan> AllocatePlans(MirPortSet ports, int start, int count, int step, string reservedText, bool autoSkip)
        {
            var used = GetUsedPorts();
            var reserved = BuildReservedPorts(reservedText);
            var taken = new HashSet<int>();
            var plans = new List<KaiquPortPlan>();
            // A step below 1 is raised to 1.
            step = Math.Max(1, step);
            for (int i = 0; i < count; i++)
            {
                // Zone i starts at start + i*step; with start 7000 and step 100 that gives 7000,
                // 7100, 7200 before any skipping.
                var plan = BuildPlan(ports, start + i * step, i, step, used, reserved);
                // With autoSkip, the plan moves by step until it has no used, reserved or
                // already-taken port, or until another move would push its highest port past
                // 65535. The last plan is kept even if conflicts remain. Later zones still start
                // from start + i*step, and the taken set catches any overlap with them.
                while (autoSkip && (plan.UsedPorts.Count > 0 || plan.ReservedPorts.Count > 0 || plan.Ports.Any(taken.Contains))
                    && plan.Ports.Max() + step <= 65535)
                    plan = BuildPlan(ports, plan.LoginPort + step, i, step, used, reserved);
                // Recording the ports here lets later zones step past this one.
                taken.UnionWith(plan.Ports);
                plans.Add(plan);
            }
            return plans;
        }

        public static KaiquPortPlan BuildPlan(MirPortSet ports, int loginPort, int zoneIndex, int step, HashSet<int> used, HashSet<int> reserved)
        {
            // Example: a template with login port 7000 and ports 7000, 7100, 7200, asked for login
            // port 7500, gets offset 500 and ports 7500, 7600, 7700.
            int delta = loginPort - ports.LoginListPort;
            var zone = ports.AllPorts.Select(p => p + delta).ToList();
            var plan = new KaiquPortPlan
            {
                LoginPort = loginPort,
                Ports = zone,
                PortSummary = Net35.Join(",", zone),
                UsedPorts = zone.Where(used.Contains).ToList(),
                ReservedPorts = zone.Where(p => reserved.Contains(p) || p > 65535).ToList()
            };
            // In-use ports take priority in the status; reserved ports are reported only when none
            // are in use.
            plan.StatusText = plan.UsedPorts.Count > 0 ? string.Format("占用 {0} 个", plan.UsedPorts.Count)
                : plan.ReservedPorts.Count > 0 ? string.Format("预留 {0} 个", plan.ReservedPorts.Count) : "可用";
            return plan;
        }

        /// <summary>本机正在监听的 TCP 端口。</summary>
        public static HashSet<int> GetUsedPorts()
        {
            // Only listening TCP ports count; UDP ports and outgoing connections are not checked.
            return new HashSet<int>(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(e => e.Port));
        }

        /// <summary>"a;b" 与 "a-b" 项，外加系统端口 0~1024；无法识别的项忽略。</summary>
        public static HashSet<int> BuildReservedPorts(string text)
        {
            // Ports 0..1024 are always reserved, whatever the text says.
            var set = new HashSet<int>(Enumerable.Range(0, 1025));
            // Separators include full-width ';' and ',' and spaces. For example, "8000;9000-9002"
            // adds 8000, 9000, 9001 and 9002.
            foreach (var item in (text ?? "").Split(new[] { ';', '；', ',', '，', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = item.Split('-');
                int a, b;
                // Single numbers are added without a range check. A range needs a <= b and b <=
                // 65535, so reversed or oversized ranges are dropped.
                if (parts.Length == 1 && int.TryParse(parts[0], out a)) set.Add(a);
                else if (parts.Length == 2 && int.TryParse(parts[0], out a) && int.TryParse(parts[1], out b) && a <= b && b <= 65535)
                    for (int p = a; p <= b; p++) set.Add(p);
            }
            return set;
        }
    }
}
