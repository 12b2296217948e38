/*
 * Plain data holders for the zone generator. KaiquConfig carries the top-panel settings that
 * KaiquConfigService saves as JSON, and KaiquJob describes one zone that KaiquService.RunJobs
 * copies and rewrites.
 */
namespace ShortcutToolkit.Models
{
    /// <summary>开区工具顶部面板的常用配置，默认值与窗体控件一致。</summary>
    public class KaiquConfig
    {
        public string Engine = "自动识别";
        public string TemplatePath = "";
        public string OutputRoot = "";
        public string ZoneName = "夏天传奇";
        public string OutputDirPrefix = "mir";
        public string ServerIp = "127.0.0.1";
        public int GatePort = 7000;
        public int PortBlockStep = 1;
        public int BatchCount = 1;
        public bool Overwrite;
        public bool SkipBigResources;
        public int MaxOnline = 5000;
        public int RunGateCount = 1;
        public int AutoStartDelay = 120;
    }

    /// <summary>表格中的一个待生成分区。</summary>
    public class KaiquJob
    {
        public string Engine = "";
        public string BaseDir = "";
        public string ZoneName = "";
        public string TargetDir = "";
        /// <summary>
        /// RunJobs shifts every template port by this value minus the template's LoginGate
        /// GatePort.
        /// </summary>
        public int LoginListPort;
        public string ServerIp = "";
        public bool Overwrite;
        public int PortBlockStep = 1;
        /// <summary>
        /// In LF mode, RunJobs uses this as an index into its plan list, so it must be a valid
        /// index there.
        /// </summary>
        public int ZoneIndex;
        public bool SkipBigResources;
        public int MaxOnline;
        public int RunGateCount = 1;
        public int AutoStartDelay;
    }
}
