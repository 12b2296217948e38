/*
 * Server list window with two tabs: a local host list kept through ServerStorage and a cloud list
 * kept through a sync service after the user logs in. Edits to the cloud list go into
 * _cloudServers in memory first. SyncToCloud or DoSyncNow then push the list on a worker task, and
 * the reply is marshalled back with BeginInvoke. That reply replaces _cloudServers with the
 * service's copy. Entries move between the lists by cloning: copying to local gives each clone a
 * fresh Id, and uploading stamps each clone with UpdatedAt. Copies are matched by host and port,
 * not by Id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ShortcutToolkit.Controls;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;

namespace ShortcutToolkit.Forms {
    public partial class ServerForm : ToolFormBase {
        /// <summary>
        /// Not readonly, because each successful sync or upload replaces this list with the
        /// instance returned by the sync service.
        /// </summary>
        private List<ServerEntry> _cloudServers = new List<ServerEntry>();
        private readonly List<ServerEntry> _servers = new List<ServerEntry>();
        private readonly Dictionary<string, string> _status = new Dictionary<string, string>();
        private readonly Dictionary<string, int> _latency = new Dictionary<string, int>();
        /// <summary>
        /// Interval is in milliseconds, so 300000 is five minutes between automatic connectivity
        /// checks. Each tick checks a snapshot of the local list.
        /// </summary>
        private readonly Timer _onlineTimer = new Timer { Interval = 300000 };
        /// <summary>
        /// Protocol filter starts as "rdp", which is the same protocol new cloud entries default to
        /// in AddCloudServer.
        /// </summary>
        private string _protoFilter = "rdp";
        private int _sortColumn = -1;
        private bool _sortAscending = true;
        private bool _doubleClickConnect = true;
        private string _cloudSyncMode = "manual";
        private ToolTip _tooltip = new ToolTip { AutoPopDelay = 5000, InitialDelay = 500 };
        /// <summary>
        /// Checked by the copy-to-local actions, which refuse to change the local list while this
        /// is false.
        /// </summary>
        private bool _unlocked = true;
        private readonly Dictionary<string, int> _pingLatency = new Dictionary<string, int>();
        private bool _notifyDiskAuto = true;
        private bool _notifyNetAuto = true;
        private string _fallbackAdsText = "赤月网络，平台开放商家与技术开发者入驻，发布资源、承接定制订单，标准化担保交易体系，保障买卖双方权益   点击打开 访问：www.privenia.example";
        private string _fallbackAdsLink = "https://www.privenia.example";
        private int _adsRefreshMs = 300000;
        private int _adsRetryMs = 30000;
        private string _adsLink = "https://www.privenia.example";
        private readonly List<string> _adsLinks = new List<string>();

        /// <summary>
        /// Returns the first selected cloud row's Tag as a ServerEntry. It returns null when
        /// nothing is selected or the tag is not a ServerEntry, so every caller must check for
        /// null.
        /// </summary>
        private ServerEntry CloudSel {
            get { return _cloudList.SelectedItems.Count > 0 ? _cloudList.SelectedItems[0].Tag as ServerEntry : null; }
        }

        /// <summary>
        /// Settings are loaded before BuildLayout, so the notification flags are set before any
        /// handler that reads them is wired.
        /// </summary>
        public ServerForm() : base(AppTitle.Header("服务器工具"), new Size(730, 630)) {
            MinimumSize = new Size(670, 550);
            KeyPreview = true;
            var settings = SettingsService.Load();
            _notifyOfflineAuto = settings.NotifyOfflineOnAutoCheck;
            _notifyDiskAuto = settings.NotifyDiskCheck;
            _notifyNetAuto = settings.NotifyNetCheck;
            BuildLayout();
            // F5 refreshes connectivity for all hosts. KeyPreview lets the form see the key even
            // when a child control has focus.
            KeyDown += (_, e) => { if (e.KeyCode == Keys.F5) RefreshOnlineAsync(); };
            // Loading is deferred to the Load event, so the form and its controls exist before the
            // lists are filled.
            Load += (_, __) => LoadAll();
            // Passes a ToList snapshot, so later changes to _servers do not alter the set being
            // checked.
            _onlineTimer.Tick += (_, __) => RefreshOnlineAsync(_servers.ToList(), "自动连通检测完成。", _notifyOfflineAuto);
            // When the vault locks, the view is locked too, whatever tab is showing.
            MasterVault.Locked += (_, __) => LockView();
            InitAdsMarquee();
        }

        private void BuildLayout() {
            KeyPreview = true;
            KeyDown += OnServerFormKeyDown;
            BackColor = PageBackColor;
            // Six rows, top to bottom: menu (auto height), 8px gap, 32px tab bar, 10px gap,
            // content area taking all remaining height, and a 26px status bar.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = PageBackColor, Padding = new Padding(6, 0, 6, 2) };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 8f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 10f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
            Controls.Add(root);

            var menu = BuildMenuBar();
            root.Controls.Add(menu, 0, 0);
            MainMenuStrip = menu;

            // Runs before the tab bar and content panels are placed, and must stay ahead of the
            // lines that add _localContentPanel and _cloudContentPanel.
            BuildMainPanels();
            root.Controls.Add(BuildTabBar(), 0, 2);

            var listHost = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1, BackColor = PageBackColor, Margin = Padding.Empty };
            listHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            _list = BuildList();
            listHost.Controls.Add(_list, 0, 0);
            _localContentPanel.Controls.Add(listHost);
            // The local and cloud panels share cell (0,4). Only one is meant to be visible at a
            // time, and the cloud panel starts hidden.
            root.Controls.Add(_localContentPanel, 0, 4);
            root.Controls.Add(_cloudContentPanel, 0, 4);
            _cloudContentPanel.Visible = false;

            var statusBar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = UiTheme.PanelBg, Margin = Padding.Empty, Padding = new Padding(8, 3, 0, 0) };
            // The hint label sizes to its text, and the marquee takes whatever width is left.
            statusBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            statusBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            _statusLabel = new Label {
                AutoSize = true, BackColor = UiTheme.PanelBg, ForeColor = TextColor, Font = Net35.UIFont(9f, FontStyle.Bold),
                Text = "右键列表新增/编辑/删除/刷新；F5 刷新全部；双击主机直接连接。", Margin = new Padding(0, 0, 12, 0)
            };
            _adsMarquee = new MarqueeLabel {
                Dock = DockStyle.Fill, BackColor = UiTheme.PanelBg, ForeColor = UiTheme.Accent, Font = Net35.UIFont(9f, FontStyle.Bold),
                MarqueeText = "公告加载中…"
            };
            statusBar.Controls.Add(_statusLabel, 0, 0);
            statusBar.Controls.Add(_adsMarquee, 1, 0);
            root.Controls.Add(statusBar, 0, 5);
        }
    #region Cloud Actions

        /// <summary>
        /// New cloud entries open the editor with "rdp" as the default protocol. They are added to
        /// the list in memory, then SyncToCloud refreshes the view and pushes if auto-sync allows.
        /// </summary>
        private void AddCloudServer() {
            if (!_cloudLoggedIn) { MessageBox.Show(this, "请先登录云端。", "提示"); return; }
            using (var dlg = new ServerEditDialog(null, "rdp"))
                if (dlg.ShowDialog(this) == DialogResult.OK) { _cloudServers.Add(dlg.Result); SyncToCloud("已添加云服务器"); }
        }
        private void EditCloudServer() {
            var s = CloudSel; if (s == null) return;
            if (!_cloudLoggedIn) return;
            using (var dlg = new ServerEditDialog(s, null))
                if (dlg.ShowDialog(this) == DialogResult.OK) {
                    // Matches by Id. If a sync has replaced _cloudServers since the row was
                    // selected and the Id is gone, the edit is dropped, but the sync still runs.
                    int i = _cloudServers.FindIndex(ss => ss.Id == s.Id); if (i >= 0) _cloudServers[i] = dlg.Result;
                    SyncToCloud("已修改云服务器");
                }
        }
        private void DeleteCloudServer() {
            var s = CloudSel; if (s == null) return;
            if (!_cloudLoggedIn) return;
            if (MessageBox.Show(this, "确认删除 " + s.Host + ":" + s.PortStr + "？", "删除确认", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK) {
                _cloudServers.RemoveAll(ss => ss.Id == s.Id);
                SyncToCloud("已删除云服务器");
                // Also remove the local copy with same host:port
                string key = s.Host + "|" + s.PortStr;
                // Local storage is saved and the list redrawn only when something was actually
                // removed.
                if (_servers.RemoveAll(lc => (lc.Host + "|" + lc.PortStr) == key) > 0) {
                    ServerStorage.Save(_servers);
                    RefreshList();
                }
            }
        }
        private void ConnectCloudSelected() {
            var s = CloudSel; if (s == null) return;
            try {
                // Any protocol other than rdp, ftp or sftp falls through to SSH. Launch errors are
                // shown to the user rather than thrown.
                if (s.Proto == "rdp")      RemoteService.LaunchRdp(s, "全屏");
                else if (s.Proto == "ftp") RemoteService.LaunchFtp(s);
                else if (s.Proto == "sftp") RemoteService.LaunchSftp(s);
                else                        RemoteService.LaunchSsh(s);
            } catch (Exception ex) { MessageBox.Show(this, ex.Message, "连接失败"); }
        }
        private void CopyCloudToLocal() {
            if (_cloudList.SelectedItems.Count == 0) return;
            if (!_unlocked) { MessageBox.Show(this, "主机列表已锁定，请先解锁。", "安全锁"); return; }
            int added = 0;
            foreach (ListViewItem li in _cloudList.SelectedItems) {
                var s = li.Tag as ServerEntry; if (s == null) continue;
                // Skips any cloud entry whose host (null treated as empty) and port string already
                // match a local entry, so repeated copies don't create duplicates.
                if (!_servers.Any(lc => (lc.Host ?? "") == (s.Host ?? "") && lc.PortStr == s.PortStr)) {
                    var copy = s.Clone();
                    // Ticks alone can repeat within one loop, so the count of entries added so far
                    // is appended. Two copies in the same tick get suffixes _0 and _1. Skipped
                    // duplicates do not advance the counter.
                    copy.Id = "srv_" + DateTime.Now.Ticks + "_" + added;
                    _servers.Add(copy);
                    added++;
                }
            }
            if (added > 0) {
                ServerStorage.Save(_servers); RefreshList();
                _statusLabel.Text = string.Format("已从云端复制 {0} 台到本地。", added);
            } else {
                MessageBox.Show(this, "本地已存在相同主机，跳过。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Copies every cloud entry not already present locally. Unlike the selection copy, it
        /// suffixes each new Id with the cloud list index, and counts additions by the growth of
        /// _servers.
        /// </summary>
        private void CopyAllCloudToLocal() {
            if (!_cloudLoggedIn) { MessageBox.Show(this, "请先登录云端。", "提示"); return; }
            if (!_unlocked) { MessageBox.Show(this, "主机列表已锁定，请先解锁。", "安全锁"); return; }
            if (_cloudServers.Count == 0) { MessageBox.Show(this, "云端暂无机服务器，无法加载。\n如果已点过同步仍为空，请查看弹出的「云端为空诊断」或 DataDir/cloud-diagnostic.txt。", "提示"); return; }
            int before = _servers.Count;
            for (int i = 0; i < _cloudServers.Count; i++) {
                var s = _cloudServers[i];
                if (!_servers.Any(lc => (lc.Host ?? "") == (s.Host ?? "") && lc.PortStr == s.PortStr)) {
                    var copy = s.Clone();
                    copy.Id = "srv_" + DateTime.Now.Ticks + "_" + i;
                    _servers.Add(copy);
                }
            }
            // For example, with 5 local entries before the loop and 8 after, 3 cloud entries were
            // new and the status reports 3.
            int diff = _servers.Count - before;
            if (diff > 0) {
                ServerStorage.Save(_servers); RefreshList();
                _statusLabel.Text = string.Format("已从云端加载 {0} 台到本地。", diff);
            } else {
                _statusLabel.Text = "本地已包含全部云端服务器，无需加载。";
            }
        }
    #endregion

        /// <summary>
        /// Explicit sync: unlike SyncToCloud, it ignores the auto-sync checkbox and reports a
        /// missing password in the status.
        /// </summary>
        private void DoSyncNow() {
            if (!_cloudLoggedIn) return;
            string pwd = GetCloudPassword();
            if (string.IsNullOrEmpty(pwd)) { UpdateCloudStatus("同步失败: 缺少云端密码，请重新登录"); return; }
            // The service is captured in a local, so the background task keeps using this instance
            // even if the field changes or is cleared while the task runs.
            var sync = _cloudSync;
            if (sync == null) return;
            UpdateCloudStatus("正在同步到云端...");
            string email = _cloudAuth?.Config.Email ?? "";
            System.Threading.Tasks.Task.Run(() => {
                var (ok, err) = sync.SaveCloudServers(pwd, email);
                // The result is handled on the UI thread. The IsDisposed check skips the update if
                // the window closed while the save was running.
                BeginInvoke((Action)(() => {
                    if (IsDisposed) return;
                    if (ok) {
                        _cloudServers = sync.CloudServers; RefreshCloudList();
                        UpdateCloudStatus("同步成功");
                    } else {
                        UpdateCloudStatus("同步失败: " + err);
                    }
                }));
            });
        }
        private void SyncToCloud(string msg) {
            // The cloud view is refreshed first, so a local edit shows up even when auto-sync is
            // off or no password is available.
            RefreshCloudList();
            // With auto-sync off, changes stay only in memory until DoSyncNow or an upload pushes
            // them.
            if (!_cloudAutoSyncCb.Checked) return;
            string pwd = GetCloudPassword();
            if (string.IsNullOrEmpty(pwd)) return;
            var sync = _cloudSync;
            if (sync == null) return;
            UpdateCloudStatus("正在同步...");
            string email = _cloudAuth?.Config.Email ?? "";
            System.Threading.Tasks.Task.Run(() => {
                var (ok, err) = sync.SaveCloudServers(pwd, email);
                BeginInvoke((Action)(() => {
                    if (IsDisposed) return;
                    if (ok) {
                        _cloudServers = sync.CloudServers; RefreshCloudList();
                        UpdateCloudStatus("已同步: " + msg);
                    } else {
                        UpdateCloudStatus("同步失败: " + err);
                    }
                }));
            });
        }

        private void UploadSelectedToCloud() {
            if (!_cloudLoggedIn) { MessageBox.Show(this, "请先切换到「云端服务器」Tab 并登录。", "提示"); return; }
            var s = Sel;
            if (s == null) return;
            string pwd = GetCloudPassword();
            if (string.IsNullOrEmpty(pwd)) {
                MessageBox.Show(this, "缺少云端密码，请重新登录后重试。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Works on a clone, so the UpdatedAt stamp (24-hour "yyyy-MM-dd HH:mm:ss" local time)
            // never touches the local entry.
            var copy = s.Clone();
            copy.UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var sync = _cloudSync;
            if (sync == null) return;
            string email = _cloudAuth?.Config.Email ?? "";
            _statusLabel.Text = "正在上传到云端: " + (s.Host ?? "") + " ...";
            System.Threading.Tasks.Task.Run(() => {
                var (ok, err) = sync.UploadSingleServer(copy, pwd, email);
                BeginInvoke((Action)(() => {
                    if (IsDisposed) return;
                    if (ok) {
                        _cloudServers = sync.CloudServers; RefreshCloudList();
                        // s is the original local entry, captured by the closure, so the message
                        // shows the host as it was when the upload started.
                        _statusLabel.Text = "已上传到云端: " + (s.Host ?? "");
                        MessageBox.Show(this, "已成功上传到云端。", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    } else {
                        _statusLabel.Text = "上传失败";
                        MessageBox.Show(this, "上传失败：" + err, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }));
            });
        }

        private void UploadAllToCloud() {
            if (!_cloudLoggedIn) { MessageBox.Show(this, "请先切换到「云端服务器」Tab 并登录。", "提示"); return; }
            if (_servers.Count == 0) { MessageBox.Show(this, "本地没有服务器可上传。", "提示"); return; }
            if (MessageBox.Show(this,
                string.Format("确认将本地 {0} 台服务器全部上传到云端？\n云端已有数据将被覆盖。", _servers.Count),
                "确认上传", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            string pwd = GetCloudPassword();
            if (string.IsNullOrEmpty(pwd)) {
                MessageBox.Show(this, "缺少云端密码，请重新登录后重试。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Each clone is stamped separately, so stamps can differ by a second across a large
            // list. The list is built on the UI thread before the task starts, so later edits to
            // _servers are not uploaded.
            var copies = _servers.Select(s => { var c = s.Clone(); c.UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); return c; }).ToList();
            var sync = _cloudSync;
            if (sync == null) return;
            string email = _cloudAuth?.Config.Email ?? "";
            // The count is captured now, so the success message reports how many were sent even if
            // the local list changes during the upload.
            int count = _servers.Count;
            _statusLabel.Text = string.Format("正在上传 {0} 台到云端...", count);
            System.Threading.Tasks.Task.Run(() => {
                var (ok, err) = sync.UploadAllServers(copies, pwd, email);
                BeginInvoke((Action)(() => {
                    if (IsDisposed) return;
                    if (ok) {
                        _cloudServers = sync.CloudServers; RefreshCloudList();
                        _statusLabel.Text = string.Format("已上传 {0} 台到云端", count);
                        MessageBox.Show(this, string.Format("成功上传 {0} 台服务器到云端！", count), "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    } else {
                        _statusLabel.Text = "上传失败";
                        MessageBox.Show(this, "上传失败：" + err, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }));
            });
        }

        private void ShowCloudLog() {
            if (!_cloudLoggedIn || _cloudAuth == null) return;
            // This call runs synchronously on the UI thread, so the window stays unresponsive
            // until the audit log returns.
            var (ok, msg, res) = _cloudAuth.GetAuditLog(1, 200);
            if (!ok) {
                MessageBox.Show(this, "查询登录历史失败：" + msg, "登录历史", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var items = res?.items;
            if (items == null || items.Count == 0) {
                MessageBox.Show(this, "暂无登录记录。", "登录历史", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (var dlg = new Form()) {
                dlg.Text = "登录历史（最近 " + items.Count + " 条）";
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.Size = new Size(900, 520);
                dlg.MinimumSize = new Size(640, 380);
                dlg.MinimizeBox = false;
                dlg.ShowInTaskbar = false;
                var lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, BorderStyle = BorderStyle.None };
                lv.Columns.Add("时间", 150);
                lv.Columns.Add("操作", 90);
                lv.Columns.Add("结果", 65);
                lv.Columns.Add("客户端", 220);
                lv.Columns.Add("IP", 125);
                lv.Columns.Add("备注", 210);
                foreach (var it in items) {
                    // Known action codes map to display labels. Any other code is shown raw, and a
                    // null code shows the generic label.
                    var act = it.action == "login" ? "登录" : (it.action == "register" ? "注册" : (it.action == "device_bind" ? "绑定新设备" : (it.action == "device_verify_toggle" ? "验证开关" : (it.action == "logout" ? "退出登录" : (it.action ?? "操作"))))) ;
                    var resultText = it.result == "success" ? "成功" : (it.result == "failed" ? "失败" : (it.result == "need_verify" ? "待验证" : (it.result ?? "")));
                    // A blank device name becomes the unknown-device label. OS info, when present,
                    // is appended in full-width brackets, e.g. a device with OS "X" shows as
                    // device plus "（X）".
                    string device = Net35.IsWhite(it.device_name) ? "未知设备" : it.device_name.Trim();
                    string os = Net35.IsWhite(it.os_info) ? "" : "（" + it.os_info.Trim() + "）";
                    // The note column is filled only for failed entries that carry a non-blank
                    // failure reason. Every other row leaves it empty.
                    string note = it.result == "failed" && !Net35.IsWhite(it.fail_reason) ? it.fail_reason.Trim() : "";
                    var lvi = new ListViewItem(it.created_at ?? "");
                    lvi.SubItems.Add(act);
                    lvi.SubItems.Add(resultText);
                    lvi.SubItems.Add(device + os);
                    lvi.SubItems.Add(it.ip_address ?? "");
                    lvi.SubItems.Add(note);
                    lv.Items.Add(lvi);
                }
                dlg.Controls.Add(lv);
                // Shown modally, and the using block disposes the dialog and its list view once it
                // closes.
                dlg.ShowDialog(this);
            }
        }

    }
}
