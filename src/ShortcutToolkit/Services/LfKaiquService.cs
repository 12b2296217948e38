/*
 * Applies LF zone settings to a copied server tree. PortsOf recomputes a job's zone ports from its
 * login port, and ApplySettings writes online limit, start delay and RunGate ports into ini files
 * through SetIni. RunBatch passes the jobs and LF plans on to KaiquService.RunJobs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    /// <summary>LF 引擎开区：端口取自 LfZonePlan，另写 !Setup.txt 在线上限/启动延时和 RunGate 通道。</summary>
    public static class LfKaiquService
    {
        public static bool IsLfEngine(string engine)
        {
            // The match is case-sensitive, so "lf" alone does not count as LF.
            return !Net35.IsWhite(engine) && engine.IndexOf("LF", StringComparison.Ordinal) >= 0;
        }

        public static KaiquResult RunBatch(List<KaiquJob> jobs, List<LfZonePlan> plans, string template, bool overwrite, Action<string> log)
        {
            return KaiquService.RunJobs(jobs, template, overwrite, log, null, plans);
        }

        /// <summary>按该行登录端口（基准）和模板算出本区端口；行上的 LF 规划是同一基准时沿用它的 RunGate 通道数。</summary>
        internal static LfZonePorts PortsOf(LfZonePlan plan, KaiquJob job, MirPortSet tpl)
        {
            // The plan's gate count is used only when its base equals the job's login port;
            // otherwise the job's own RunGateCount applies.
            int gates = plan.BasePort == job.LoginListPort ? plan.Ports.RunGateGatePorts.Length : job.RunGateCount;
            return LfKaiquPortService.PortsFor(job.LoginListPort, gates, tpl);
        }

        internal static void ApplySettings(KaiquJob job, LfZonePorts ports)
        {
            var setup = Path.Combine(job.TargetDir, "Mir200", "!Setup.txt");
            if (File.Exists(setup))
            {
                SetIni(setup, "Server", "UserFull", job.MaxOnline.ToString());
                // Zones start 60 seconds apart: a delay of 30 in zone index 2 gives 150.
                SetIni(setup, "Server", "AutoStartDelayTime", (job.AutoStartDelay + 60 * job.ZoneIndex).ToString());
            }
            var runGate = Path.Combine(job.TargetDir, "RunGate");
            if (!Directory.Exists(runGate)) return;
            // Every ini file in RunGate gets the same gate count and port list in its first
            // section.
            foreach (var ini in Directory.GetFiles(runGate, "*.ini"))
            {
                SetIni(ini, null, "GateCount", ports.RunGateGatePorts.Length.ToString());
                for (int k = 0; k < ports.RunGateGatePorts.Length; k++)
                    SetIni(ini, null, "GatePort" + (k + 1), ports.RunGateGatePorts[k].ToString());
            }
        }

        /// <summary>设置 ini 某节（null 为第一节）中的键，没有则追加到该节末尾。</summary>
        private static void SetIni(string path, string section, string key, string value)
        {
            var lines = File.ReadAllLines(path, KaiquPortService.Gbk).ToList();
            // With a null section the first line starting with '[' is the target; when nothing
            // matches, a header is appended, named Server for null.
            int start = lines.FindIndex(l => section == null ? l.Trim().StartsWith("[") : string.Equals(l.Trim(), "[" + section + "]", StringComparison.OrdinalIgnoreCase));
            if (start < 0) { lines.Add("[" + (section ?? "Server") + "]"); start = lines.Count - 1; }
            int end = lines.FindIndex(start + 1, l => l.Trim().StartsWith("["));
            if (end < 0) end = lines.Count;
            // Only lines between the header and the next header are searched; a found key line is
            // replaced whole by key=value, otherwise the pair goes just before the next header.
            int at = lines.FindIndex(start + 1, end - start - 1, l =>
            {
                var m = KaiquPortService.KeyValue.Match(l);
                return m.Success && string.Equals(m.Groups[2].Value, key, StringComparison.OrdinalIgnoreCase);
            });
            if (at >= 0) lines[at] = key + "=" + value;
            else lines.Insert(end, key + "=" + value);
            File.WriteAllLines(path, lines, KaiquPortService.Gbk);
        }
    }
}
