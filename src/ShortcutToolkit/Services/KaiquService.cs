/*
 * Generates zones from a template and starts, stops and lists them on disk. RunJobs parses the
 * template once; for each job it copies the whole template folder and rewrites config lines: ports
 * shift by the job's offset or follow an LF map, ServerName gets the zone name, and PublicAddr in
 * the gateway and login folders gets the zone IP. StartController launches a zone's controller,
 * StopZone kills processes run from a zone folder, and ExportPlan writes the job table. The batch
 * methods count per-zone outcomes in a KaiquResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    public class KaiquResult
    {
        public int Done, Skipped, Failed;
        public string Message = "";
    }

    /// <summary>开区：识别引擎、复制模板并改写端口/区名/IP、启动与关闭分区、导出清单。</summary>
    public static class KaiquService
    {
        /// <summary>引擎标记：模板根目录或 Mir200 顶层 exe 文件名中含有的字样，按顺序匹配。</summary>
        private static readonly string[][] EngineMarks =
        {
            new[] { "996PC", "996" }, new[] { "LF引擎", "LF" }, new[] { "HGE", "HGE" },
            new[] { "BLUE", "BLUE" }, new[] { "GOM2 V2", "GOM2" }, new[] { "GOM V1", "GOM" }
        };
        /// <summary>
        /// Files with these extensions are left out of the copy when skipping applies; extensions
        /// are compared in lower case.
        /// </summary>
        private static readonly string[] BigResourceExts = { ".pak", ".wzl", ".wzx", ".wil", ".wix", ".map", ".wav", ".mp3", ".ogg", ".bmp", ".jpg", ".png" };
        /// <summary>写入区服 IP 的配置目录与键。</summary>
        private static readonly string[] PublicAddrDirs = { "LoginGate", "SelGate", "RunGate", "LoginSrv" };
        private const string PublicAddrKey = "PublicAddr";
        private const string Controller = "GameCenter.exe";

        public static string DetectEngine(string dir)
        {
            // Only exe names in the template root and its Mir200 folder are checked, not deeper
            // folders.
            var names = new[] { dir, Path.Combine(dir, "Mir200") }.Where(Directory.Exists).SelectMany(Directory.GetFiles)
                .Where(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).Select(Path.GetFileName).ToList();
            // Marks are tried in list order, so an exe named with "GOM2" resolves to the GOM2
            // entry before the shorter "GOM" mark is tried.
            foreach (var m in EngineMarks)
                if (names.Any(n => n.IndexOf(m[1], StringComparison.OrdinalIgnoreCase) >= 0)) return m[0];
            // Returned as a label, not a known engine; callers must treat it as no match.
            return "自动识别失败";
        }

        public static KaiquResult RunBatch(List<KaiquJob> jobs, string template, int startPort, int step, bool overwrite,
            Action<string> log, Action<int, int, string> progress)
        {
            // Runs without LF plans, so every port shifts by the job's login-port offset.
            return RunJobs(jobs, template, overwrite, log, progress, null);
        }

        /// <summary>逐区复制模板并改写配置；lfPlans 不为 null 时按 LF 引擎规则处理。</summary>
        internal static KaiquResult RunJobs(List<KaiquJob> jobs, string template, bool overwrite, Action<string> log,
            Action<int, int, string> progress, List<LfZonePlan> lfPlans)
        {
            // The template's LoginGate GatePort is the base for each job's offset.
            var tpl = KaiquPortService.ParseTemplate(template);
            var r = new KaiquResult();
            for (int i = 0; i < jobs.Count; i++)
            {
                var job = jobs[i];
                progress?.Invoke(i, jobs.Count, "生成 " + job.ZoneName);
                // With overwrite, files are copied over the existing folder, and extra files
                // already there are kept.
                if (Directory.Exists(job.TargetDir) && !overwrite)
                {
                    log?.Invoke(string.Format("{0}：目录已存在，跳过 {1}", job.ZoneName, job.TargetDir));
                    r.Skipped++;
                    continue;
                }
                try
                {
                    // In LF mode, the plan is picked by the job's ZoneIndex.
                    var lf = lfPlans == null ? null : LfKaiquService.PortsOf(lfPlans[job.ZoneIndex], job, tpl);
                    int delta = job.LoginListPort - tpl.LoginListPort;
                    // Large resources are skipped only in LF mode and only when the job asks for
                    // it.
                    CopyDir(template, job.TargetDir, lf != null && job.SkipBigResources);
                    // Example with offset 500: template port 7100 becomes 7600 unless the LF map
                    // lists 7100, in which case the mapped value is used.
                    RewriteConfigs(job.TargetDir, p => lf == null || !lf.Map.ContainsKey(p) ? p + delta : lf.Map[p], job.ZoneName, job.ServerIp);
                    if (lf != null) LfKaiquService.ApplySettings(job, lf);
                    // Template login port plus the offset equals the job's LoginListPort.
                    log?.Invoke(string.Format("{0}：已生成 {1}，登录端口 {2}", job.ZoneName, job.TargetDir, tpl.LoginListPort + delta));
                    r.Done++;
                }
                catch (Exception ex)
                {
                    log?.Invoke(string.Format("{0}：生成失败 {1}", job.ZoneName, ex.Message));
                    // A failure counts against this zone only, and any partly copied folder stays
                    // on disk.
                    r.Failed++;
                }
            }
            // The final call reports jobs.Count of jobs.Count, so a progress bar ends full.
            progress?.Invoke(jobs.Count, jobs.Count, "完成");
            r.Message = string.Format("开区完成：生成 {0} 个，跳过 {1} 个，失败 {2} 个。", r.Done, r.Skipped, r.Failed);
            return r;
        }

        private static void CopyDir(string src, string dst, bool skipBig)
        {
            // Copies recursively and overwrites existing files of the same name.
            Directory.CreateDirectory(dst);
            foreach (var f in Directory.GetFiles(src))
                if (!skipBig || !BigResourceExts.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
            foreach (var d in Directory.GetDirectories(src))
                CopyDir(d, Path.Combine(dst, Path.GetFileName(d)), skipBig);
        }

        /// <summary>端口项按 newPort 改写，ServerName 写区名，网关与 LoginSrv 的 PublicAddr 写区服 IP。</summary>
        private static void RewriteConfigs(string dir, Func<int, int> newPort, string zoneName, string ip)
        {
            foreach (var f in KaiquPortService.ConfigFiles(dir))
            {
                // Only files whose parent folder is a gateway or LoginSrv get PublicAddr.
                bool publicCfg = PublicAddrDirs.Contains(Path.GetFileName(Path.GetDirectoryName(f)), StringComparer.OrdinalIgnoreCase);
                var lines = File.ReadAllLines(f, KaiquPortService.Gbk);
                for (int i = 0; i < lines.Length; i++)
                {
                    var m = KaiquPortService.KeyValue.Match(lines[i]);
                    if (!m.Success) continue;
                    string key = m.Groups[2].Value, value;
                    int port;
                    // The port check comes first, so a key that is a port is never treated as
                    // ServerName or PublicAddr.
                    if (KaiquPortService.TryPort(m, out port)) value = newPort(port).ToString();
                    else if (string.Equals(key, "ServerName", StringComparison.OrdinalIgnoreCase)) value = zoneName;
                    else if (publicCfg && string.Equals(key, PublicAddrKey, StringComparison.OrdinalIgnoreCase)) value = ip;
                    else continue;
                    // The line is rebuilt with its original indent and '=' spacing; trailing
                    // spaces after the old value are dropped.
                    lines[i] = m.Groups[1].Value + key + m.Groups[3].Value + value;
                }
                // The whole file is written back in GBK, including unchanged lines.
                File.WriteAllLines(f, lines, KaiquPortService.Gbk);
            }
        }

        public static KaiquResult StartBatch(List<string> dirs, Action<string> log)
        {
            var r = new KaiquResult();
            foreach (var dir in dirs)
            {
                var one = StartController(dir, log);
                log?.Invoke(one.Message);
                // Totals add up the per-zone counts; each zone's own message has already been
                // logged above.
                r.Done += one.Done;
                r.Failed += one.Failed;
            }
            r.Message = string.Format("启动完成：成功 {0} 个，失败 {1} 个。", r.Done, r.Failed);
            return r;
        }

        /// <summary>在分区目录中运行其控制器 GameCenter.exe。</summary>
        public static KaiquResult StartController(string dir, Action<string> log)
        {
            var exe = Net35.Combine(dir, Controller);
            // A blank folder or a folder without the controller fails without starting anything.
            if (Net35.IsWhite(dir) || !File.Exists(exe))
                return new KaiquResult { Failed = 1, Message = string.Format("{0}：没有控制器 {1}。", dir, Controller) };
            try
            {
                // UseShellExecute false launches the exe directly, with the zone folder as its
                // working directory.
                var p = Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = dir, UseShellExecute = false });
                return new KaiquResult { Done = 1, Message = string.Format("{0}：已启动 {1}（PID {2}）。", dir, Controller, p.Id) };
            }
            catch (Exception ex)
            {
                return new KaiquResult { Failed = 1, Message = string.Format("{0}：启动 {1} 失败 {2}", dir, Controller, ex.Message) };
            }
        }

        /// <summary>结束程序文件位于分区目录下的所有进程。</summary>
        public static KaiquResult StopZone(string dir, Action<string> log)
        {
            var r = new KaiquResult();
            // A missing folder returns zero counts and is not counted as a failure.
            if (Net35.IsWhite(dir) || !Directory.Exists(dir)) { r.Message = string.Format("{0}：目录不存在。", dir); return r; }
            // The trailing separator keeps processes from a "zone10" folder from matching the
            // folder "zone1".
            var root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    // MainModule throws for processes that cannot be inspected; the empty catch
                    // skips them, and any process that cannot be killed.
                    var file = p.MainModule.FileName;
                    if (file == null || !file.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                    p.Kill();
                    r.Done++;
                    log?.Invoke(string.Format("已结束 {0}（PID {1}）", file, p.Id));
                }
                catch { }
            }
            r.Message = string.Format("{0}：已关闭 {1} 个进程。", dir, r.Done);
            return r;
        }

        /// <summary>每区一行：区名、目录、登录端口、IP；.csv 文件带表头。</summary>
        public static void ExportPlan(string path, List<KaiquJob> jobs)
        {
            bool csv = path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);
            var lines = new List<string>();
            if (csv) lines.Add("区名,目录,登录端口,IP");
            foreach (var j in jobs)
            {
                var cells = new[] { j.ZoneName, j.TargetDir, j.LoginListPort.ToString(), j.ServerIp };
                // A CSV cell that holds a comma or quote is wrapped in quotes with inner quotes
                // doubled, so a"b becomes "a""b". Tab-separated output writes cells without
                // escaping.
                lines.Add(csv ? Net35.Join(",", cells.Select(c => c.IndexOfAny(new[] { ',', '"' }) >= 0 ? "\"" + c.Replace("\"", "\"\"") + "\"" : c))
                    : Net35.Join("\t", cells));
            }
            // UTF-8 with a byte-order mark.
            File.WriteAllLines(path, lines, new UTF8Encoding(true));
        }
    }
}
