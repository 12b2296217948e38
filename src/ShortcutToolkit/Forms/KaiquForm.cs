/*
 * Sets up a window that turns one template directory into a batch of zone directories. Each grid
 * row is one zone, holding its name, target path, port plan and engine. Rows are planned by one of
 * two port planners, chosen by the effective engine, and each row's plan object is kept in its
 * Tag. A generation run reads every row as a job and hands the list to a batch service on a
 * background task. The _busy flag and a named semaphore keep runs from overlapping. Log and
 * progress calls from worker threads are sent back to the UI thread with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;

namespace ShortcutToolkit.Forms
{
    public class KaiquForm : ToolFormBase
    {
        /// <summary>
        /// A named semaphore with one slot in the Local\ namespace, so every window or process in
        /// the same session using this name shares it. RunKaiqu waits on it with a zero timeout, so
        /// a second run is refused at once rather than queued.
        /// </summary>
        private static readonly System.Threading.Semaphore RunLock = new System.Threading.Semaphore(1, 1, @"Local\CalvotoKaiquRun");
        /// <summary>
        /// Row background colors, picked by ColorRows from each row's status text.
        /// </summary>
        private static readonly Color RowOccupied = Color.FromArgb(254, 226, 226);
        private static readonly Color RowReserved = UiTheme.SurfaceAlt;
        private static readonly Color RowAvailable = Color.FromArgb(220, 252, 231);

        private ComboBox _engine;
        private TextBox _template, _outputRoot, _zoneName, _dirPrefix, _serverIp, _loginPort, _reserved;
        private NumericUpDown _portStep;
        private DataGridView _batchGrid;
        private CheckBox _overwrite, _autoSkip;
        private CheckBox _skipBig;
        private NumericUpDown _maxOnline, _runGateCount, _autoStartDelay;
        private TextBox _log;
        private Label _statusLabel;
        private ProgressBar _progress;
        private Label _progressLabel;
        /// <summary>
        /// Engine name from the last template scan. It is null before any scan, after a failed
        /// scan, and whenever the template path text is edited. EffectiveEngine uses it only while
        /// the combo is on auto-detect.
        /// </summary>
        private string _detectedEngine;
        /// <summary>
        /// _loading stops the template TextChanged handler from resetting the engine while LoadCfg
        /// fills the controls. _busy blocks overlapping generate, start-all and stop-all actions
        /// inside this window.
        /// </summary>
        private bool _loading, _busy;
        private readonly ToolTip _tips = new ToolTip();
        /// <summary>
        /// Persisted settings. ReadToCfg overwrites its fields from the controls before each save.
        /// </summary>
        private KaiquConfig _cfg = new KaiquConfig();
        /// <summary>
        /// Ports parsed from the template by DetectEngine. The set stays empty until a scan runs;
        /// EnsureTemplatePorts fills in a one-port set when the non-LF planner needs one.
        /// </summary>
        private MirPortSet _templatePorts = new MirPortSet();

        /// <summary>
        /// BuildLayout must run before LoadCfg, because LoadCfg writes into the controls it
        /// creates. LoadCfg is put off until the Load event.
        /// </summary>
        public KaiquForm()
            : base(AppTitle.Header("开区工具"), new Size(1100, 760))
        {
            MinimumSize = new Size(980, 680);
            AllowDrop = true;
            DragEnter += OnDragEnter;
            DragDrop += OnDragDrop;
            BuildLayout();
            Load += (_, __) => LoadCfg();
        }

        private void BuildLayout()
        {
            // Four stacked rows: a fixed-height settings panel, the zone grid taking all the
            // remaining height, a fixed action bar and a fixed log area.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, BackColor = UiTheme.Page };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 264));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 210));
            Controls.Add(layout);

            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10), BackColor = UiTheme.Surface };
            layout.Controls.Add(panel, 0, 0);
            // Running vertical offset for the settings panel. Each settings line moves it down by
            // a fixed amount, and controls sit at absolute x positions.
            int y = 12;
            panel.Controls.Add(Lbl("引擎", 10, y));
            _engine = new ComboBox { Location = new Point(95, y - 2), Width = 140, DropDownStyle = ComboBoxStyle.DropDownList };
            // Item text is matched as a string elsewhere. "自动识别" is the auto-detect value that
            // EffectiveEngine, RunKaiqu and the template TextChanged handler compare against.
            _engine.Items.AddRange(new object[] { "自动识别", "996PC", "LF引擎", "HGE", "BLUE", "GOM V1", "GOM2 V2" });
            _engine.SelectedIndex = 0;
            panel.Controls.Add(_engine);
            panel.Controls.Add(Btn("识别模板", 245, y - 3, 86, (_, __) => DetectEngine(true)));
            panel.Controls.Add(Lbl("服务器IP", 350, y));
            _serverIp = Tb(430, y, 130); _serverIp.Text = "127.0.0.1";
            panel.Controls.Add(_serverIp);
            panel.Controls.Add(Lbl("起始登录端口", 580, y));
            _loginPort = Tb(680, y, 70); _loginPort.Text = "7000";
            panel.Controls.Add(_loginPort);
            _autoSkip = new CheckBox { Text = "自动跳过冲突/预留端口", Location = new Point(770, y), AutoSize = true, Checked = true };
            panel.Controls.Add(_autoSkip);

            y += 34;
            panel.Controls.Add(Lbl("模板路径", 10, y));
            _template = Tb(95, y, 760);
            panel.Controls.Add(_template);
            panel.Controls.Add(Btn("浏览", 865, y - 3, 62, (_, __) => Pick(_template, true)));
            panel.Controls.Add(Btn("打开", 932, y - 3, 62, (_, __) => OpenDir(_template.Text)));

            y += 34;
            panel.Controls.Add(Lbl("输出根目录", 10, y));
            _outputRoot = Tb(95, y, 760);
            panel.Controls.Add(_outputRoot);
            panel.Controls.Add(Btn("浏览", 865, y - 3, 62, (_, __) => Pick(_outputRoot, false)));
            panel.Controls.Add(Btn("打开", 932, y - 3, 62, (_, __) => OpenDir(_outputRoot.Text)));

            y += 34;
            panel.Controls.Add(Lbl("游戏区名前缀", 10, y));
            _zoneName = Tb(95, y, 180); _zoneName.Text = "夏天传奇";
            panel.Controls.Add(_zoneName);
            panel.Controls.Add(Lbl("目录前缀", 300, y));
            _dirPrefix = Tb(370, y, 95); _dirPrefix.Text = "mir";
            panel.Controls.Add(_dirPrefix);
            panel.Controls.Add(Lbl("端口步长", 485, y));
            // The same Minimum and Maximum are used by LoadCfg to clamp a saved step. Setting a
            // NumericUpDown value outside its range throws.
            _portStep = new NumericUpDown { Location = new Point(555, y - 2), Width = 60, Minimum = 1, Maximum = 100, Value = 1 };
            panel.Controls.Add(_portStep);
            _overwrite = new CheckBox { Text = "覆盖已有目录", Location = new Point(650, y), AutoSize = true };
            panel.Controls.Add(_overwrite);

            y += 28;
            panel.Controls.Add(new Label { Text = "区名用于游戏内显示，如 夏天传奇01区；目录用于文件夹，如 mir20260710_01，二者不再强制同步。", Location = new Point(95, y + 3), AutoSize = true, ForeColor = UiTheme.MutedText });

            y += 30;
            panel.Controls.Add(Lbl("预留黑名单", 10, y));
            _reserved = Tb(95, y, 760);
            _reserved.Text = "3389;3306;80;443;21;22";
            panel.Controls.Add(_reserved);
            panel.Controls.Add(new Label { Text = "支持 7000;7100 或 8000-8010，系统 0~1024 已自动禁用。", Location = new Point(865, y + 3), AutoSize = true, ForeColor = UiTheme.MutedText });

            y += 30;
            panel.Controls.Add(Lbl("LF引擎参数", 10, y));
            _skipBig = new CheckBox { Text = "跳过大资源包(pak/地图/音效)", Location = new Point(95, y), AutoSize = true };
            panel.Controls.Add(_skipBig);
            panel.Controls.Add(Lbl("单服最大在线", 300, y));
            // LoadCfg clamps saved values into these ranges. For example, a saved RunGateCount of
            // 12 loads as 8.
            _maxOnline = new NumericUpDown { Location = new Point(400, y - 2), Width = 70, Minimum = 100, Maximum = 50000, Value = 5000 };
            panel.Controls.Add(_maxOnline);
            panel.Controls.Add(Lbl("RunGate通道", 490, y));
            _runGateCount = new NumericUpDown { Location = new Point(585, y - 2), Width = 55, Minimum = 1, Maximum = 8, Value = 1 };
            panel.Controls.Add(_runGateCount);
            panel.Controls.Add(Lbl("启动延时(秒)", 660, y));
            _autoStartDelay = new NumericUpDown { Location = new Point(760, y - 2), Width = 60, Minimum = 0, Maximum = 600, Value = 120 };
            panel.Controls.Add(_autoStartDelay);
            _tips.SetToolTip(_skipBig, "LF引擎：复制时跳过 pak/wzl/地图/音效/图片等大资源，仅复制配置+数据库，复制提速约 80%。");
            _tips.SetToolTip(_maxOnline, "LF引擎：!Setup.txt [Server] UserFull 单服最大在线，高负载区建议 ≤5000，避免 M2 卡顿。");
            _tips.SetToolTip(_runGateCount, "LF引擎：RunGate 网关通道数 1~8，高人气区自动扩充多通道分流，降低单网关压力。");
            _tips.SetToolTip(_autoStartDelay, "LF引擎：AutoStartDelayTime 基础延时(秒)，多区按区号 +60s 递增错峰启动，避免同时开服 IO 爆满。");
            _tips.SetToolTip(_template, "选择完整服务端模板目录，例如 D:\\MirServer模板；拖入模板文件夹也可以。输入后会自动识别引擎。 ");
            _tips.SetToolTip(_outputRoot, "选择所有新区输出的根目录，例如 D:\\MirServer；程序会在下面生成 mir日期_序号 文件夹。 ");
            _tips.SetToolTip(_zoneName, "游戏里显示的区名开头，例如 夏天传奇、追龙合击。程序会生成 夏天传奇01区。 ");
            _tips.SetToolTip(_dirPrefix, "输出文件夹名前缀，默认 mir；会生成 mir20260710_01 这样的目录。 ");
            _tips.SetToolTip(_loginPort, "默认从 7000 开始；增加分区时自动避开本机占用端口及预留端口。 ");
            // Users cannot add blank rows. Every row comes from AddPartition, so each starts with
            // a plan in its Tag. The column keys zone, path, login, ports, status and engine are
            // read by name throughout the form.
            _batchGrid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                BackgroundColor = UiTheme.Page,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true
            };
            _batchGrid.Columns.Add("zone", "区名");
            _batchGrid.Columns.Add("path", "输出完整目录");
            _batchGrid.Columns.Add("login", "分配登录端口");
            _batchGrid.Columns.Add("ports", "配套网关端口段");
            _batchGrid.Columns.Add("status", "端口占用状态");
            _batchGrid.Columns.Add("engine", "引擎识别结果");
            _batchGrid.Columns["zone"].FillWeight = 80;
            _batchGrid.Columns["path"].FillWeight = 210;
            _batchGrid.Columns["login"].FillWeight = 70;
            _batchGrid.Columns["ports"].FillWeight = 145;
            _batchGrid.Columns["status"].FillWeight = 85;
            _batchGrid.Columns["engine"].FillWeight = 85;
            // Recolor after an edit, because the color depends on whatever text is now in the
            // status cell.
            _batchGrid.CellEndEdit += (_, __) => ColorRows();
            // Header cells report a negative index, so only data cells enter edit mode on
            // double-click.
            _batchGrid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex >= 0) _batchGrid.BeginEdit(true); };
            _batchGrid.SelectionChanged += (_, __) => UpdateStatusCount();
            _batchGrid.ContextMenuStrip = BuildGridMenu();
            _batchGrid.KeyDown += Grid_KeyDown;
            layout.Controls.Add(_batchGrid, 0, 1);
            // The left column takes all spare width, and the progress and count columns size to
            // their content.
            var bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, BackColor = UiTheme.SurfaceAlt, Padding = new Padding(5, 6, 5, 4) };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            var leftActions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true };
            leftActions.Controls.Add(BtnFlow("存配置", (_, __) => SaveCfg()));
            leftActions.Controls.Add(BtnFlow("生成新区", (_, __) => RunKaiqu()));
            leftActions.Controls.Add(BtnFlow("启动全部", (_, __) => StartAll()));
            leftActions.Controls.Add(BtnFlow("关闭全部", (_, __) => StopAll()));
            leftActions.Controls.Add(BtnFlow("导出清单", (_, __) => ExportList()));
            leftActions.Controls.Add(BtnFlow("清日志", (_, __) => _log.Clear()));
            leftActions.Controls.Add(BtnFlow("存日志", (_, __) => SaveLog()));
            var progressWrap = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false, Padding = new Padding(4, 0, 4, 0), Margin = Padding.Empty };
            _progress = new ProgressBar { Width = 170, Height = 16, Minimum = 0, Maximum = 100, Value = 0, Margin = new Padding(0, 4, 0, 0) };
            _progressLabel = new Label { Text = "就绪", AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, ForeColor = UiTheme.MutedText, Margin = new Padding(8, 5, 0, 0) };
            progressWrap.Controls.Add(_progress);
            progressWrap.Controls.Add(_progressLabel);
            _statusLabel = new Label { Dock = DockStyle.Fill, Text = "共 0 个分区", TextAlign = ContentAlignment.MiddleRight, ForeColor = UiTheme.MutedText, Padding = new Padding(0, 0, 8, 0), AutoSize = true };
            bottom.Controls.Add(leftActions, 0, 0);
            bottom.Controls.Add(progressWrap, 1, 0);
            bottom.Controls.Add(_statusLabel, 2, 0);
            layout.Controls.Add(bottom, 0, 2);

            _log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font("Consolas", 9f), BackColor = Color.FromArgb(14, 14, 18), ForeColor = Color.LightGreen };
            layout.Controls.Add(_log, 0, 3);

            // Editing the template path drops the earlier detection: the combo returns to
            // auto-detect and _detectedEngine is cleared, so the next planning step does not use a
            // stale engine.
            _template.TextChanged += (_, __) => { if (!_loading) { _engine.Text = "自动识别"; _detectedEngine = null; } };
        }

        /// <summary>
        /// "自动重配全部端口" replans every row through GenBatch. Add and delete are also bound to the
        /// Insert and Delete keys in Grid_KeyDown.
        /// </summary>
        private ContextMenuStrip BuildGridMenu()
        {
            return new ContextMenuStrip
            {
                Items =
                {
                    { "增加分区", null, (_, __) => AddPartition(true) },
                    { "删除选中分区", null, (_, __) => DeleteSelectedRows() },
                    { "检测端口", null, (_, __) => ScanPorts() },
                    { "自动重配全部端口", null, (_, __) => GenBatch(true) },
                    new ToolStripSeparator(),
                    { "打开分区目录", null, (_, __) => OpenSelectedDir() },
                    { "打开网关配置目录", null, (_, __) => OpenGateConfigDir() },
                    { "启动本行分区", null, (_, __) => StartSelected() },
                    { "关闭本行分区进程", null, (_, __) => StopSelected() },
                    new ToolStripSeparator(),
                    { "关于(&M)", null, (_, __) => StandaloneOnlineService.ShowAbout(this, "开区工具") }
                }
            };
        }

        private static Label Lbl(string t, int x, int y)
        {
            // Shifted 3 px down so the label text lines up with a TextBox placed at the same y.
            return new Label { Text = t, Location = new Point(x, y + 3), AutoSize = true };
        }

        private static TextBox Tb(int x, int y, int w)
        {
            return new TextBox { Location = new Point(x, y), Width = w, AllowDrop = true };
        }

        private static Button Btn(string t, int x, int y, int w, EventHandler h)
        {
            var b = new Button { Text = t, Location = new Point(x, y), Size = new Size(w, 26) };
            b.Click += h;
            return b;
        }

        private static Button BtnFlow(string t, EventHandler h)
        {
            // Width follows the text so the buttons pack tightly in the FlowLayoutPanel; the
            // height is fixed at 28.
            var b = new Button
            {
                Text = t,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Height = 28,
                Padding = new Padding(5, 0, 5, 0),
                Margin = new Padding(2, 0, 2, 0)
            };
            b.Click += h;
            return b;
        }

        /// <summary>
        /// Choosing a template folder starts detection at once. The detection replaces the parsed
        /// template ports and may change the engine combo.
        /// </summary>
        private void Pick(TextBox tb, bool template)
        {
            using (var d = new FolderBrowserDialog())
                if (d.ShowDialog(this) == DialogResult.OK)
                {
                    tb.Text = d.SelectedPath;
                    if (template) DetectEngine(true);
                }
        }

        /// <summary>
        /// Services get this method as their log delegate and call it from worker threads. Off the
        /// UI thread it re-posts itself with BeginInvoke and returns, and after the form is
        /// disposed the message is dropped. Each line gets an HH:mm:ss time stamp.
        /// </summary>
        private void Log(string m)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(Log), m);
                return;
            }
            _log.AppendText(string.Format("[{0:HH:mm:ss}] {1}\r\n", DateTime.Now, m));
        }

        /// <summary>
        /// Thread-safe in the same way as Log. The percentage is clamped to 0..100 because
        /// ProgressBar.Value throws outside Minimum..Maximum. When total is zero or negative, only
        /// the phase text is shown and the bar reads 0.
        /// </summary>
        private void SetProgress(int done, int total, string phase)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action<int, int, string>(SetProgress), done, total, phase);
                return;
            }
            // Example: done 3 of total 8 gives 37.5, and Math.Round gives 38 (to-even rounding
            // picks the even 38). The label then reads "phase 38%（3/8）".
            int pct = total <= 0 ? 0 : (int)Math.Round(done * 100.0 / total);
            if (pct < 0) pct = 0;
            if (pct > 100) pct = 100;
            _progress.Value = pct;
            _progressLabel.Text = total <= 0 ? phase : string.Format("{0} {1}%（{2}/{3}）", phase, pct, done, total);
        }

        private void ResetProgress()
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(ResetProgress));
                return;
            }
            _progress.Value = 0;
            _progressLabel.Text = "就绪";
        }

        private void LoadCfg()
        {
            // Set while fields are filled so that writing _template.Text does not trigger the
            // reset to auto-detect.
            _loading = true;
            _cfg = KaiquConfigService.Load();
            string loadedEngine = Net35.IsWhite(_cfg.Engine) ? "自动识别" : _cfg.Engine;
            // Two other spellings of the LF engine that may be stored in the config are mapped
            // onto the combo item "LF引擎".
            if (loadedEngine == "LF 翎风" || loadedEngine == "LF 凌风") loadedEngine = "LF引擎";
            _engine.Text = loadedEngine;
            // Text that matches no item leaves a DropDownList combo at index -1, so it falls back
            // to auto-detect.
            if (_engine.SelectedIndex < 0) _engine.SelectedIndex = 0;
            _template.Text = _cfg.TemplatePath;
            // Blank stored strings get the same defaults as the freshly built form. A login port
            // of zero or less becomes 7000.
            _outputRoot.Text = Net35.IsWhite(_cfg.OutputRoot) ? DefaultOutputRoot() : _cfg.OutputRoot;
            _zoneName.Text = Net35.IsWhite(_cfg.ZoneName) ? "夏天传奇" : _cfg.ZoneName;
            _dirPrefix.Text = Net35.IsWhite(_cfg.OutputDirPrefix) ? "mir" : _cfg.OutputDirPrefix;
            _serverIp.Text = Net35.IsWhite(_cfg.ServerIp) ? "127.0.0.1" : _cfg.ServerIp;
            _loginPort.Text = _cfg.GatePort <= 0 ? "7000" : _cfg.GatePort.ToString();
            _portStep.Value = Math.Max(_portStep.Minimum, Math.Min(_portStep.Maximum, _cfg.PortBlockStep));
            _overwrite.Checked = _cfg.Overwrite;
            _skipBig.Checked = _cfg.SkipBigResources;
            _maxOnline.Value = Math.Max(_maxOnline.Minimum, Math.Min(_maxOnline.Maximum, _cfg.MaxOnline));
            _runGateCount.Value = Math.Max(_runGateCount.Minimum, Math.Min(_runGateCount.Maximum, _cfg.RunGateCount));
            _autoStartDelay.Value = Math.Max(_autoStartDelay.Minimum, Math.Min(_autoStartDelay.Maximum, _cfg.AutoStartDelay));
            _loading = false;
            // No template scan happens on load. Ports stay empty until the user runs detection or
            // drops a template folder.
            _templatePorts = new MirPortSet();
            Log("开区工具已加载。为避免大型模板卡死，打开时不自动扫描模板；需要识别时点“识别模板”，再生成预览表。");
        }

        /// <summary>
        /// The first pass prefers D:\ when it is a fixed, ready drive. Otherwise the first fixed
        /// ready drive is used. If a drive query throws or no fixed drive is ready, "D:\" is
        /// returned whether it exists or not.
        /// </summary>
        private static string DefaultOutputRoot()
        {
            try
            {
                foreach (var d in DriveInfo.GetDrives())
                {
                    if (d.DriveType == DriveType.Fixed && d.IsReady)
                    {
                        string root = d.Name;
                        if (string.Equals(root, "D:\\", StringComparison.OrdinalIgnoreCase)) return root;
                    }
                }

                foreach (var d in DriveInfo.GetDrives())
                    if (d.DriveType == DriveType.Fixed && d.IsReady) return d.Name;
            }
            catch { }
            return "D:\\";
        }

        private void SaveCfg()
        {
            ReadToCfg();
            KaiquConfigService.Save(_cfg);
            Log("常用开区配置已保存。");
        }

        /// <summary>
        /// If the login port text does not parse, the old GatePort is kept. BatchCount is stored as
        /// at least 1, even for an empty grid.
        /// </summary>
        private void ReadToCfg()
        {
            _cfg.Engine = _engine.Text;
            _cfg.TemplatePath = _template.Text.Trim();
            _cfg.OutputRoot = _outputRoot.Text.Trim();
            _cfg.ZoneName = _zoneName.Text.Trim();
            _cfg.OutputDirPrefix = _dirPrefix.Text.Trim();
            _cfg.ServerIp = _serverIp.Text.Trim();
            int p; if (int.TryParse(_loginPort.Text, out p)) _cfg.GatePort = p;
            _cfg.PortBlockStep = (int)_portStep.Value;
            _cfg.BatchCount = Math.Max(1, _batchGrid.Rows.Count);
            _cfg.Overwrite = _overwrite.Checked;
            _cfg.SkipBigResources = _skipBig.Checked;
            _cfg.MaxOnline = (int)_maxOnline.Value;
            _cfg.RunGateCount = (int)_runGateCount.Value;
            _cfg.AutoStartDelay = (int)_autoStartDelay.Value;
        }

        /// <summary>
        /// async void, so it returns to the caller at the first await. Template parsing and engine
        /// detection run together on the thread pool so a large template does not freeze the
        /// window. The await resumes on the UI thread, so the controls can be set directly. A
        /// missing directory returns without touching the earlier detection.
        /// </summary>
        private async void DetectEngine(bool report)
        {
            string tpl = _template.Text.Trim();
            if (!Directory.Exists(tpl)) return;
            _detectedEngine = null;
            try
            {
                // The anonymous object carries both results out of the one background call.
                var result = await Task.Run(() => new { Ports = KaiquPortService.ParseTemplate(tpl), Engine = KaiquService.DetectEngine(tpl) });
                _templatePorts = result.Ports;
                _detectedEngine = result.Engine;
                // The failure marker "自动识别失败" is still kept in _detectedEngine, but it never
                // replaces the combo text. EffectiveEngine then treats it as no detection.
                if (!string.Equals(result.Engine, "自动识别失败", StringComparison.Ordinal)) _engine.Text = result.Engine;
                if (report) Log(string.Format("引擎识别：{0}；模板端口基准 {1}，识别端口 {2} 个。", result.Engine, result.Ports.LoginListPort, result.Ports.AllPorts.Count));
            }
            catch
            {
                _detectedEngine = null;
                if (report) Log("引擎识别失败，请确认模板目录可访问。");
            }
        }

        /// <summary>
        /// Replans every row from the current start port. An empty grid is passed to AddPartition,
        /// which creates the first row instead. A login port that does not parse falls back to
        /// 7000.
        /// </summary>
        private void GenBatch(bool report)
        {
            if (_busy) { MessageBox.Show(this, "开区任务正在运行，无法重新规划端口。", "开区"); return; }
            if (_batchGrid.Rows.Count == 0) { AddPartition(report); return; }
            int start = int.TryParse(_loginPort.Text, out int p) ? p : 7000;
            if (LfKaiquService.IsLfEngine(EffectiveEngine()))
            {
                // Plans are requested for exactly the number of rows and are indexed by row. A
                // null result means planning failed, and the rows are left unchanged.
                var lfPlans = LfKaiquPortService.PlanZones(start, _batchGrid.Rows.Count, (int)_runGateCount.Value, _reserved.Text, Log, _templatePorts);
                if (lfPlans == null) { Log("LF 端口规划失败：起始端口过大或无可避让端口。"); return; }
                for (int i = 0; i < _batchGrid.Rows.Count; i++)
                {
                    var row = _batchGrid.Rows[i];
                    var plan = lfPlans[i];
                    row.Cells["login"].Value = plan.BasePort;
                    row.Cells["ports"].Value = LfPortSummary(plan);
                    row.Cells["status"].Value = plan.StatusText;
                    // The LfZonePlan stored here is what RunKaiqu later reads back as the port
                    // plan for this row.
                    row.Tag = plan;
                }
                ColorRows();
                if (report) Log(string.Format("LF引擎：已为 {0} 个分区按基准公式分配端口，起始基准 {1}（每区间隔 {2}）。", _batchGrid.Rows.Count, start, LfKaiquPortService.ZoneSpacing));
            }
            else
            {
                // Without a scanned template this supplies a one-port base, so AllocatePlans
                // always receives a port set that is not empty.
                EnsureTemplatePorts();
                var plans = KaiquPortService.AllocatePlans(_templatePorts, start, _batchGrid.Rows.Count, (int)_portStep.Value,
                    _reserved.Text, _autoSkip.Checked);
                for (int i = 0; i < _batchGrid.Rows.Count; i++)
                {
                    var row = _batchGrid.Rows[i];
                    var plan = plans[i];
                    row.Cells["login"].Value = plan.LoginPort;
                    row.Cells["ports"].Value = plan.PortSummary;
                    row.Cells["status"].Value = plan.StatusText;
                    row.Tag = plan;
                }
                ColorRows();
                if (report) Log(string.Format("已为 {0} 个分区重新分配端口，起始端口 {1}。", _batchGrid.Rows.Count, start));
            }
        }

        private void UpdateStatusCount()
        {
            int total = _batchGrid.Rows.Count;
            int selected = _batchGrid.SelectedRows.Count;
            _statusLabel.Text = selected > 0 ? string.Format("选中 {0} / 共 {1} 个分区", selected, total) : string.Format("共 {0} 个分区", total);
        }

        private void Grid_KeyDown(object sender, KeyEventArgs e)
        {
            // Marking the key as handled stops the grid's own Delete handling. Delete acts only
            // when whole rows are selected.
            if (e.KeyCode == Keys.Delete && _batchGrid.SelectedRows.Count > 0)
            {
                e.Handled = true;
                DeleteSelectedRows();
            }
            else if (e.KeyCode == Keys.Insert)
            {
                e.Handled = true;
                AddPartition(true);
            }
        }

        /// <summary>
        /// Appends one row numbered after the current count. For example, with two rows the new
        /// zone is prefix + "03区" and the folder is dirPrefix + today's yyyyMMdd + "_03". Numbers
        /// above 99 just grow to three digits. Plans for all count+1 zones are recomputed from the
        /// start port, but only the last one is used. Earlier rows keep their cells and tags.
        /// </summary>
        private void AddPartition(bool report)
        {
            string root = _outputRoot.Text.Trim();
            if (Net35.IsWhite(root)) { MessageBox.Show(this, "请先填写输出根目录。", "增加分区"); return; }
            int next = _batchGrid.Rows.Count;
            int start = int.TryParse(_loginPort.Text, out int p) ? p : 7000;
            string prefix = Net35.IsWhite(_zoneName.Text) ? "夏天传奇" : _zoneName.Text.Trim();
            string dirPrefix = Net35.IsWhite(_dirPrefix.Text) ? "mir" : _dirPrefix.Text.Trim();
            string zone = prefix + (next + 1).ToString("00") + "区";
            string path = Net35.Combine(root, dirPrefix + DateTime.Now.ToString("yyyyMMdd") + "_" + (next + 1).ToString("00"));

            if (LfKaiquService.IsLfEngine(EffectiveEngine()))
            {
                // The logger is passed to PlanZones here, so its own messages appear in the log
                // for LF planning.
                var lfPlans = LfKaiquPortService.PlanZones(start, next + 1, (int)_runGateCount.Value, _reserved.Text, Log, _templatePorts);
                if (lfPlans == null) { Log("LF 端口规划失败：起始端口过大或无可避让端口。"); return; }
                var lfPlan = lfPlans[next];
                var lfIdx = _batchGrid.Rows.Add(zone, path, lfPlan.BasePort, LfPortSummary(lfPlan),
                    lfPlan.StatusText, EffectiveEngine());
                _batchGrid.Rows[lfIdx].Tag = lfPlan;
                ColorRows();
                UpdateStatusCount();
                if (report) Log(string.Format("已增加分区：{0}，基准端口 {1}（LF引擎公式联动全部端口）。表格内容可直接双击修改。", zone, lfPlan.BasePort));
                return;
            }

            EnsureTemplatePorts();
            // AllocatePlans is taken to return at least count+1 plans, and the new row uses the
            // one at index next.
            var plan = KaiquPortService.AllocatePlans(_templatePorts, start, next + 1, (int)_portStep.Value,
                _reserved.Text, _autoSkip.Checked)[next];
            int index = _batchGrid.Rows.Add(zone, path, plan.LoginPort, plan.PortSummary,
                plan.StatusText, EffectiveEngine());
            _batchGrid.Rows[index].Tag = plan;
            ColorRows();
            UpdateStatusCount();
            if (report) Log(string.Format("已增加分区：{0}，登录端口 {1}。表格内容可直接双击修改。", zone, plan.LoginPort));
        }

        private void DeleteSelectedRows()
        {
            // Rows are removed highest index first. If no whole row is selected, the current row
            // is deleted instead. Remaining rows keep their numbering and paths.
            var rows = _batchGrid.SelectedRows.Cast<DataGridViewRow>().OrderByDescending(r => r.Index).ToList();
            if (rows.Count == 0 && _batchGrid.CurrentRow != null) rows.Add(_batchGrid.CurrentRow);
            foreach (var row in rows)
            {
                if (!row.IsNewRow) _batchGrid.Rows.Remove(row);
            }
            UpdateStatusCount();
            Log(string.Format("已删除 {0} 个分区行；其余手工内容保持不变。", rows.Count));
        }

        private void EnsureTemplatePorts()
        {
            // With no scanned ports, a one-port set is built from the login port. For example,
            // "7000" gives LoginListPort 7000 and AllPorts [7000]; text that does not parse gives
            // 7000.
            if (_templatePorts.AllPorts.Count == 0)
            {
                int start = int.TryParse(_loginPort.Text, out int p) ? p : 7000;
                _templatePorts = new MirPortSet { LoginListPort = start, AllPorts = new List<int> { start } };
            }
        }

        /// <summary>
        /// Color is chosen by substring. "占用" (occupied) is checked before "预留" (reserved), so a
        /// status containing both shows as occupied. Any other text, an empty cell included, shows
        /// as available.
        /// </summary>
        private void ColorRows()
        {
            foreach (DataGridViewRow row in _batchGrid.Rows)
            {
                string status = Convert.ToString(row.Cells["status"].Value) ?? "";
                if (status.Contains("占用")) row.DefaultCellStyle.BackColor = RowOccupied;
                else if (status.Contains("预留")) row.DefaultCellStyle.BackColor = RowReserved;
                else row.DefaultCellStyle.BackColor = RowAvailable;
            }
        }

        /// <summary>
        /// Listening ports and reserved ports are read once, then each row's plan is rebuilt from
        /// the port in its own login cell, so hand-edited ports are checked as typed. Rows whose
        /// login cell is not an integer are skipped.
        /// </summary>
        private void ScanPorts()
        {
            var used = KaiquPortService.GetUsedPorts();
            var reserved = KaiquPortService.BuildReservedPorts(_reserved.Text);
            Log(string.Format("本机 TCP 监听端口共 {0} 个；系统/自定义预留端口共 {1} 个。", used.Count, reserved.Count));
            foreach (DataGridViewRow row in _batchGrid.Rows)
            {
                if (int.TryParse(Convert.ToString(row.Cells["login"].Value), out int start))
                {
                    if (LfKaiquService.IsLfEngine(EffectiveEngine()))
                    {
                        // Planning a single zone from this row's port with no logger. The planner
                        // may move the base port, so the login cell is rewritten with the result.
                        var lfPlans = LfKaiquPortService.PlanZones(start, 1, (int)_runGateCount.Value, _reserved.Text, null, _templatePorts);
                        if (lfPlans != null && lfPlans.Count > 0)
                        {
                            var lfPlan = lfPlans[0];
                            row.Tag = lfPlan;
                            row.Cells["login"].Value = lfPlan.BasePort;
                            row.Cells["ports"].Value = LfPortSummary(lfPlan);
                            row.Cells["status"].Value = lfPlan.StatusText;
                            Log(string.Format("{0}: 基准端口 {1} => {2}", row.Cells["zone"].Value, start, lfPlan.StatusText));
                        }
                    }
                    else
                    {
                        // The non-LF plan takes the row index and the used and reserved sets read
                        // above. Here the login cell is not rewritten, only the summary and the
                        // status.
                        var plan = KaiquPortService.BuildPlan(_templatePorts, start, row.Index, (int)_portStep.Value, used, reserved);
                        row.Tag = plan;
                        row.Cells["ports"].Value = plan.PortSummary;
                        row.Cells["status"].Value = plan.StatusText;
                        // Occupied ports are all listed, but at most 8 reserved ports are shown to
                        // keep the line short.
                        Log(string.Format("{0}: 登录端口 {1} => {2}", row.Cells["zone"].Value, start, plan.StatusText)
                            + (plan.UsedPorts.Count > 0 ? " 占用:" + Net35.Join(",", plan.UsedPorts) : "")
                            + (plan.ReservedPorts.Count > 0 ? " 预留:" + Net35.Join(",", plan.ReservedPorts.Take(8)) : ""));
                    }
                }
            }
            ColorRows();
        }

        /// <summary>
        /// One job per row. Zone, path, login port and engine come from the row's cells. Template,
        /// IP and the option values come from the current controls. An empty engine cell falls back
        /// to the combo text, and a login cell that does not parse becomes 7000.
        /// </summary>
        private List<KaiquJob> ReadJobs()
        {
            var jobs = new List<KaiquJob>();
            foreach (DataGridViewRow row in _batchGrid.Rows)
            {
                int p;
                jobs.Add(new KaiquJob
                {
                    Engine = Convert.ToString(row.Cells["engine"].Value) ?? _engine.Text,
                    BaseDir = _template.Text.Trim(),
                    ZoneName = Convert.ToString(row.Cells["zone"].Value) ?? "",
                    TargetDir = Convert.ToString(row.Cells["path"].Value) ?? "",
                    LoginListPort = int.TryParse(Convert.ToString(row.Cells["login"].Value), out p) ? p : 7000,
                    ServerIp = _serverIp.Text.Trim(),
                    Overwrite = _overwrite.Checked,
                    PortBlockStep = (int)_portStep.Value,
                    ZoneIndex = row.Index,
                    SkipBigResources = _skipBig.Checked,
                    MaxOnline = (int)_maxOnline.Value,
                    RunGateCount = (int)_runGateCount.Value,
                    AutoStartDelay = (int)_autoStartDelay.Value
                });
            }
            return jobs;
        }

        /// <summary>
        /// An explicit engine choice wins. On auto-detect the last detection is used unless it is
        /// null or the failure marker. Otherwise "自动识别" itself is returned, which RunKaiqu checks
        /// for to start a fresh detection.
        /// </summary>
        private string EffectiveEngine()
        {
            if (!string.Equals(_engine.Text, "自动识别", StringComparison.Ordinal)) return _engine.Text;
            if (!string.IsNullOrEmpty(_detectedEngine) && !string.Equals(_detectedEngine, "自动识别失败", StringComparison.Ordinal)) return _detectedEngine;
            return _engine.Text;
        }

        /// <summary>
        /// The RunGate range runs from the first to the last port in the array. For example, [7200,
        /// 7201, 7202] gives "RG 7200-7202" and a single port gives "7200-7200". An empty array
        /// shows a dash.
        /// </summary>
        private static string LfPortSummary(LfZonePlan plan)
        {
            var ports = plan.Ports;
            string rg = ports.RunGateGatePorts.Length > 0 ? string.Format("{0}-{1}", ports.RunGateGatePorts[0], ports.RunGateGatePorts[ports.RunGateGatePorts.Length - 1]) : "—";
            return string.Format("Sel {0} · RG {1} · M2 {2} · DB {3}", ports.SelGateGatePort, rg, ports.M2GatePort, ports.DbServerPort);
        }

        /// <summary>
        /// The steps run in this order: the busy check, saving the settings, checking the template
        /// exists, reading jobs, warning about existing folders, then the flag and the cross-window
        /// lock. The warning about existing folders does not stop the run; the overwrite flag is
        /// passed on as it is.
        /// </summary>
        private async void RunKaiqu()
        {
            if (_busy) { MessageBox.Show(this, "已有开区任务正在运行，请等待完成。", "开区"); return; }
            ReadToCfg();
            SaveCfg();
            if (!Directory.Exists(_template.Text.Trim())) { MessageBox.Show(this, "模板路径不存在。", "开区"); return; }
            var jobs = ReadJobs();
            if (jobs.Count == 0) { MessageBox.Show(this, "请填写输出目录并生成预览表。", "开区"); return; }
            if (jobs.Any(j => Directory.Exists(j.TargetDir)) && !_overwrite.Checked)
                MessageBox.Show(this, "存在已生成目录，当前未勾选覆盖。程序会保护原目录并跳过对应分区。", "开区保护");
            _busy = true; SetProgress(0, 1, "准备"); Log("批量预生成开始，正在后台复制并修改配置；窗口仍可正常移动。 ");
            // _busy is set before the lock is tried, so a refused lock has to undo both the flag
            // and the progress display itself.
            if (!RunLock.WaitOne(0))
            {
                MessageBox.Show(this, "另一个开区任务正在运行（可能是另一个工具窗口），请等它完成后再开始。", "开区");
                _busy = false; ResetProgress();
                return;
            }
            try
            {
                string template = _template.Text.Trim();
                int step = (int)_portStep.Value;
                bool overwrite = _overwrite.Checked;
                // The combo is still on auto-detect and no detection result is held, so detection
                // is run again on the thread pool before choosing the LF or the standard path.
                if (string.Equals(EffectiveEngine(), "自动识别", StringComparison.Ordinal))
                {
                    try { _detectedEngine = await Task.Run(() => KaiquService.DetectEngine(template)); }
                    catch { _detectedEngine = null; }
                }
                string message;
                // The LF path is also chosen when only the first row's engine cell names an LF
                // engine. jobs[0] exists because an empty list returned earlier.
                if (LfKaiquService.IsLfEngine(EffectiveEngine()) || LfKaiquService.IsLfEngine(jobs[0].Engine))
                {
                    var plans = new List<LfZonePlan>();
                    // Each row's stored LfZonePlan is used in grid order. A row whose Tag holds
                    // some other plan type gets an empty LfZonePlan.
                    foreach (DataGridViewRow row in _batchGrid.Rows)
                        plans.Add(row.Tag as LfZonePlan ?? new LfZonePlan());
                    if (plans.Count < jobs.Count)
                    {
                        var recalc = LfKaiquPortService.PlanZones(jobs[0].LoginListPort, jobs.Count, (int)_runGateCount.Value, _reserved.Text, Log, _templatePorts);
                        // Returning here still runs the finally block, which clears _busy,
                        // releases the semaphore and resets the progress.
                        if (recalc == null) { Log("LF 端口规划失败：起始端口过大或无可避让端口。"); return; }
                        plans = recalc;
                    }
                    // Zone indexes are renumbered to list position before the LF batch runs.
                    for (int i = 0; i < jobs.Count; i++) jobs[i].ZoneIndex = i;
                    SetProgress(0, 1, "LF 生成中");
                    message = (await Task.Run(() => LfKaiquService.RunBatch(jobs, plans, template, overwrite, Log))).Message;
                }
                else
                {
                    // The progress callback goes through SetProgress, which moves each update from
                    // the worker thread to the UI thread.
                    message = (await Task.Run(() => KaiquService.RunBatch(jobs, template, jobs[0].LoginListPort, step, overwrite, Log, (done, total, phase) => SetProgress(done, total, phase)))).Message;
                }
                SetProgress(1, 1, "完成");
                Log(message);
            }
            catch (Exception ex)
            {
                Log("开区失败：" + ex.Message);
                MessageBox.Show(this, "开区失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _busy = false;
                // Release is paired with the successful WaitOne above. Any exception it throws is
                // swallowed so the progress reset still happens.
                try { RunLock.Release(); } catch { }
                ResetProgress();
            }
        }

        /// <summary>
        /// It shares _busy with generation, so a click while a run is in progress is silently
        /// ignored. Every row's target directory is passed, whether or not it has been generated.
        /// </summary>
        private async void StartAll()
        {
            if (_busy) return;
            _busy = true;
            try
            {
                var dirs = ReadJobs().Select(x => x.TargetDir).ToList();
                var r = await Task.Run(() => KaiquService.StartBatch(dirs, Log));
                Log(r.Message);
            }
            catch (Exception ex) { Log("启动失败：" + ex.Message); MessageBox.Show(this, "启动失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { _busy = false; }
        }

        /// <summary>
        /// Asks for confirmation first. Zones are then stopped one after another on a single
        /// background task, in grid order.
        /// </summary>
        private async void StopAll()
        {
            if (_busy) return;
            if (MessageBox.Show(this, "确认关闭表格内所有分区相关传奇进程？", "批量关闭", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            _busy = true;
            try
            {
                var jobs = ReadJobs();
                await Task.Run(() => { foreach (var j in jobs) KaiquService.StopZone(j.TargetDir, Log); });
            }
            catch (Exception ex) { Log("停止失败：" + ex.Message); MessageBox.Show(this, "停止失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { _busy = false; }
        }

        private void ExportList()
        {
            var jobs = ReadJobs();
            // An empty grid exits before any dialog is shown.
            if (jobs.Count == 0) return;
            using (var dlg = new SaveFileDialog { Filter = "分区清单|*.txt|CSV|*.csv", FileName = "开区分区清单_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                KaiquService.ExportPlan(dlg.FileName, jobs);
                Log("分区清单已导出: " + dlg.FileName);
            }
        }

        private void SaveLog()
        {
            using (var d = new SaveFileDialog { Filter = "日志|*.txt", FileName = "开区日志_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt" })
                if (d.ShowDialog(this) == DialogResult.OK) File.WriteAllText(d.FileName, _log.Text);
        }

        /// <summary>
        /// The current cell's row is preferred over the selection. The result can be null, so
        /// callers use ?. and fall back to an empty path.
        /// </summary>
        private DataGridViewRow SelectedRow
        {
            get
            {
                var row = _batchGrid.CurrentRow;
                if (row == null && _batchGrid.SelectedRows.Count > 0) row = _batchGrid.SelectedRows[0];
                return row;
            }
        }

        private void OpenSelectedDir()
        {
            OpenDir(Convert.ToString(SelectedRow?.Cells["path"].Value) ?? "");
        }

        /// <summary>
        /// Opens the first of these subfolders that exists, checked in the order listed. If none
        /// exists it opens the zone root, and OpenDir ignores a root that does not exist.
        /// </summary>
        private void OpenGateConfigDir()
        {
            string root = Convert.ToString(SelectedRow?.Cells["path"].Value) ?? "";
            foreach (string sub in new[] { "Mir200", "Mir2", "LoginGate", "GameGate", "RunGate" })
            {
                string c = Net35.Combine(root, sub);
                if (Directory.Exists(c)) { OpenDir(c); return; }
            }
            OpenDir(root);
        }

        private void StartSelected()
        {
            // With no row selected, an empty path is passed on to the service.
            var r = KaiquService.StartController(Convert.ToString(SelectedRow?.Cells["path"].Value) ?? "", Log);
            Log(r.Message);
        }

        private void StopSelected()
        {
            var r = KaiquService.StopZone(Convert.ToString(SelectedRow?.Cells["path"].Value) ?? "", Log);
            Log(r.Message);
        }

        private static void OpenDir(string path)
        {
            // Only existing directories are opened. The shell handles the path because
            // UseShellExecute is true.
            if (Directory.Exists(path)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }

        private void OnDragEnter(object sender, DragEventArgs e)
        {
            // Only file drops are accepted, with the Copy effect. For anything else the effect
            // stays at its default.
            if (e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effect = DragDropEffects.Copy;
        }

        /// <summary>
        /// Only the first dropped path is used, and a file is replaced by its parent folder.
        /// GetDirectoryName returns null for a drive root, so the root itself is kept. The folder
        /// becomes the template when the template box is empty or the folder looks like a template;
        /// otherwise it becomes the output root.
        /// </summary>
        private void OnDragDrop(object sender, DragEventArgs e)
        {
            if (e.Data == null) return;
            var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null || paths.Length == 0) return;
            string firstPath = paths[0];
            string folder = Directory.Exists(firstPath)
                ? firstPath
                : Path.GetDirectoryName(firstPath) ?? firstPath;
            if (Net35.IsWhite(_template.Text) || LooksLikeTemplate(folder))
            {
                _template.Text = folder;
                DetectEngine(true);
            }
            else
            {
                _outputRoot.Text = folder;
            }
        }

        /// <summary>
        /// Checks only the top-level entry names, ignoring case, and one match from the list is
        /// enough. An unreadable directory counts as not a template.
        /// </summary>
        private static bool LooksLikeTemplate(string p)
        {
            if (!Directory.Exists(p)) return false;
            try
            {
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string s in Net35.EnumerateFileSystemEntries(p)) names.Add(Path.GetFileName(s));
                return names.Contains("Mir200") || names.Contains("Mud2") || names.Contains("!Setup.txt") ||
                    names.Contains("DBServer") || names.Contains("LoginSrv") || names.Contains("LoginGate") ||
                    names.Contains("RunGate") || names.Contains("SelGate") || names.Contains("Mir2") || names.Contains("Envir");
            }
            catch { return false; }
        }
    }
}
