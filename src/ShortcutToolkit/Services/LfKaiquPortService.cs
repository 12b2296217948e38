/*
 * Plans port layouts for LF engine zones: each zone has a base port, every fixed port sits at an
 * offset from it, and template ports are remapped into the same block. PlanZones builds a
 * candidate layout for each zone in turn with PortsFor, which fills the fixed ports and then lets
 * MapTemplate add template-to-zone mappings. It shifts the base by ZoneSpacing until no port from
 * All is used or reserved.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ShortcutToolkit.Services
{
    public class LfZonePorts
    {
        public int LoginGatePort, SelGateGatePort, M2GatePort, DbServerPort, LoginSrvPort, LogServerPort;
        public int[] RunGateGatePorts = new int[0];
        /// <summary>模板端口 → 本区端口。</summary>
        public Dictionary<int, int> Map = new Dictionary<int, int>();

        public IEnumerable<int> All()
        {
            // Duplicates are kept; PlanZones uses this sequence for its maximum and for the
            // used/reserved test.
            return new[] { LoginGatePort, SelGateGatePort, M2GatePort, DbServerPort, LoginSrvPort, LogServerPort }.Concat(RunGateGatePorts).Concat(Map.Values);
        }
    }

    public class LfZonePlan
    {
        public int BasePort;
        public string StatusText = "";
        public LfZonePorts Ports = new LfZonePorts();
    }

    /// <summary>LF 引擎：每区一个基准端口（间隔 1000），区内全部端口按固定偏移由基准算出。</summary>
    public static class LfKaiquPortService
    {
        public const int ZoneSpacing = 1000;
        /// <summary>各程序在区内的槽位。按此顺序认定端口的监听者：服务端先于连接它的 Mir200 和网关。</summary>
        private static readonly (string Dir, int Offset)[] Slots =
            { ("LoginSrv", 500), ("DBServer", 600), ("LogServer", 800), ("Mir200", 700), ("LoginGate", 0), ("SelGate", 100), ("RunGate", 200) };

        internal static LfZonePorts PortsFor(int basePort, int runGateCount, MirPortSet tpl = null)
        {
            // Example with base 7000 and two gates: LoginGate 7000, SelGate 7100, RunGate 7200 and
            // 7201, LoginSrv 7500, DBServer 7600, Mir200 7700, LogServer 7800. A gate count of
            // zero or less still yields one RunGate port.
            var q = new LfZonePorts
            {
                LoginGatePort = basePort,
                SelGateGatePort = basePort + 100,
                RunGateGatePorts = Enumerable.Range(basePort + 200, Math.Max(1, runGateCount)).ToArray(),
                LoginSrvPort = basePort + 500,
                DbServerPort = basePort + 600,
                M2GatePort = basePort + 700,
                LogServerPort = basePort + 800
            };
            if (tpl != null) MapTemplate(q, basePort, tpl);
            return q;
        }

        /// <summary>公式端口的模板项取公式值；其余模板端口放进监听它的程序槽位中下一个空偏移，同一模板端口处处取同一新值。</summary>
        private static void MapTemplate(LfZonePorts q, int basePort, MirPortSet tpl)
        {
            var named = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                { "LoginGate/GatePort", q.LoginGatePort }, { "SelGate/GatePort", q.SelGateGatePort }, { "RunGate/GatePort", q.RunGateGatePorts[0] },
                { "Mir200/GatePort", q.M2GatePort }, { "DBServer/ServerPort", q.DbServerPort }
            };
            // Numbered keys GatePort1..n let each numbered RunGate template entry map to its own
            // gate port.
            for (int k = 0; k < q.RunGateGatePorts.Length; k++) named["RunGate/GatePort" + (k + 1)] = q.RunGateGatePorts[k];
            // Seeded with the formula ports so slot allocation skips them; LoginSrv and LogServer
            // ports are not in it, so a LoginSrv entry can get base+500 itself.
            var taken = new HashSet<int>(named.Values);
            foreach (var e in tpl.Entries)
                if (named.TryGetValue(e.Dir + "/" + e.Key, out int p) && !q.Map.ContainsKey(e.Port)) q.Map[e.Port] = p;
            foreach (var slot in Slots)
                foreach (var e in tpl.Entries.Where(x => string.Equals(x.Dir, slot.Dir, StringComparison.OrdinalIgnoreCase) && !q.Map.ContainsKey(x.Port)))
                {
                    int p = basePort + slot.Offset;
                    while (!taken.Add(p)) p++;
                    q.Map[e.Port] = p;
                }
        }

        /// <summary>第 i 区基准 = start + 1000·i；本区任一端口（含按模板映射的端口）被占用或预留则顺延 1000。端口超过 65535 时返回 null。</summary>
        public static List<LfZonePlan> PlanZones(int start, int count, int runGateCount, string reservedText, Action<string> log, MirPortSet tpl = null)
        {
            var used = KaiquPortService.GetUsedPorts();
            var reserved = KaiquPortService.BuildReservedPorts(reservedText);
            var plans = new List<LfZonePlan>();
            int next = start;
            for (int i = 0; i < count; i++)
            {
                // The larger of next and start+1000·i keeps zones ordered after a shift: from
                // start 7000, if zone 1 moves to 8000, zone 2 starts at 9000, not 8000.
                int basePort = Math.Max(next, start + ZoneSpacing * i), moves = 0;
                while (true)
                {
                    var ports = PortsFor(basePort, runGateCount, tpl);
                    // One zone past 65535 makes the whole result null, dropping zones already
                    // planned.
                    if (basePort < 1 || ports.All().Max() > 65535) return null;
                    var bad = ports.All().Where(p => used.Contains(p) || reserved.Contains(p)).ToList();
                    if (bad.Count == 0)
                    {
                        plans.Add(new LfZonePlan { BasePort = basePort, Ports = ports, StatusText = moves == 0 ? "可用" : string.Format("可用（已顺延 {0} 次）", moves) });
                        break;
                    }
                    log?.Invoke(string.Format("第 {0} 区基准端口 {1} 的端口 {2} 被占用或预留，顺延 {3}。", i + 1, basePort, Net35.Join(",", bad), ZoneSpacing));
                    basePort += ZoneSpacing;
                    moves++;
                }
                next = basePort + ZoneSpacing;
            }
            return plans;
        }
    }
}
