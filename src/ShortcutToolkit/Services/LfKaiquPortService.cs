using System;
using System.Collections.Generic;
using System.Linq;

namespace ShortcutToolkit.Services
{
    public class LfZonePorts
    {
        public int LoginGatePort, SelGateGatePort, M2GatePort, DbServerPort, LoginSrvPort, LogServerPort;
        public int[] RunGateGatePorts = new int[0];

        public IEnumerable<int> All()
        {
            return new[] { LoginGatePort, SelGateGatePort, M2GatePort, DbServerPort, LoginSrvPort, LogServerPort }.Concat(RunGateGatePorts);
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

        internal static LfZonePorts PortsFor(int basePort, int runGateCount)
        {
            return new LfZonePorts
            {
                LoginGatePort = basePort,
                SelGateGatePort = basePort + 100,
                RunGateGatePorts = Enumerable.Range(basePort + 200, Math.Max(1, runGateCount)).ToArray(),
                LoginSrvPort = basePort + 500,
                DbServerPort = basePort + 600,
                M2GatePort = basePort + 700,
                LogServerPort = basePort + 800
            };
        }

        /// <summary>第 i 区基准 = start + 1000·i；端口被占用或预留则顺延 1000。端口超过 65535 时返回 null。</summary>
        public static List<LfZonePlan> PlanZones(int start, int count, int runGateCount, string reservedText, Action<string> log)
        {
            var used = KaiquPortService.GetUsedPorts();
            var reserved = KaiquPortService.BuildReservedPorts(reservedText);
            var plans = new List<LfZonePlan>();
            int next = start;
            for (int i = 0; i < count; i++)
            {
                int basePort = Math.Max(next, start + ZoneSpacing * i), moves = 0;
                while (true)
                {
                    var ports = PortsFor(basePort, runGateCount);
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
