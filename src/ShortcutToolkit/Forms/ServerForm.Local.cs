using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShortcutToolkit.Controls;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;

namespace ShortcutToolkit.Forms {
    // 本地主机列表、连通检测、安全锁、连接与批量 RDP。
    public partial class ServerForm {
        private bool _notifyOfflineAuto = true;
        private ListView _list;
        private Label _statusLabel;
        private MarqueeLabel _adsMarquee;
        private Panel _localContentPanel, _cloudContentPanel;

        /// <summary>
        /// MultiSelect is off, so the first selected item is the only one; null when nothing is
        /// selected or the locked list is empty.
        /// </summary>
        private ServerEntry Sel {
            get { return _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as ServerEntry : null; }
        }

        private MenuStrip BuildMenuBar() {
            var menu = new MenuStrip { Dock = DockStyle.Fill, BackColor = PageBackColor };
            var host = new ToolStripMenuItem("主机(&S)");
            host.DropDownItems.AddRange(LocalMenuItems());
            // Rebuilt on every opening so the batch entries match the current selection.
            host.DropDownOpening += (_, __) => { host.DropDownItems.Clear(); host.DropDownItems.AddRange(LocalMenuItems()); };
            var safe = new ToolStripMenuItem("安全(&L)");
            safe.DropDownItems.Add("锁定主机列表", null, (_, __) => LockList());
            safe.DropDownItems.Add("解锁主机列表…", null, (_, __) => UnlockView());
            menu.Items.Add(host); menu.Items.Add(safe);
            return menu;
        }

        private ToolStripItem[] LocalMenuItems() {
            var items = new List<ToolStripItem> {
                new ToolStripMenuItem("新增", null, (_, __) => AddServer()),
                new ToolStripMenuItem("编辑", null, (_, __) => EditServer()),
                new ToolStripMenuItem("删除", null, (_, __) => DeleteServer()),
                new ToolStripMenuItem("刷新 (F5)", null, (_, __) => RefreshOnlineAsync()),
                new ToolStripSeparator(),
                new ToolStripMenuItem("连接", null, (_, __) => ConnectSelected()),
                new ToolStripMenuItem("批量连接…", null, (_, __) => BatchConnect()) };
            // BuildMenuBar runs before BuildList, so _list is still null on the first call.
            var s = _list == null ? null : Sel;
            // Cancel and skip appear only while a batch for the selected host's Id is running; the
            // lambdas keep that entry, not the selection at click time.
            if (s != null && RdpBatchManager.IsRunning(s.Id)) {
                items.Add(new ToolStripMenuItem("取消批量连接", null, (_, __) => RdpBatchManager.RequestCancel(s.Id)));
                // Sent from a pool thread so the menu does not wait for the keys.
                items.Add(new ToolStripMenuItem("发送跳过按键", null, (_, __) => Task.Run(() => RdpBatchManager.SendSkipKeys(s.Id))));
            }
            items.Add(new ToolStripSeparator());
            items.Add(new ToolStripMenuItem("上传到云端", null, (_, __) => UploadSelectedToCloud()));
            items.Add(new ToolStripMenuItem("全部上传到云端", null, (_, __) => UploadAllToCloud()));
            return items.ToArray();
        }

        private void BuildMainPanels() {
            _localContentPanel = new Panel { Dock = DockStyle.Fill, BackColor = PageBackColor, Margin = Padding.Empty };
            _cloudContentPanel = new Panel { Dock = DockStyle.Fill, BackColor = PageBackColor, Margin = Padding.Empty };
            BuildCloudPanel();
        }

        private Control BuildTabBar() {
            var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = PageBackColor, Margin = Padding.Empty };
            var local = new Button { Text = "本地服务器", Width = 110, Height = 28, FlatStyle = FlatStyle.Flat };
            var cloud = new Button { Text = "云端服务器", Width = 110, Height = 28, FlatStyle = FlatStyle.Flat };
            EventHandler show = (sender, __) => {
                bool c = sender == cloud;
                _cloudContentPanel.Visible = c; _localContentPanel.Visible = !c;
                // Mono 的 TableLayoutPanel 把同一格让给排在前面的控件（不论是否可见），所以把当前页放到最前。
                _localContentPanel.Parent?.Controls.SetChildIndex(c ? _cloudContentPanel : _localContentPanel, 0);
                local.BackColor = c ? UiTheme.Surface : UiTheme.Accent; local.ForeColor = c ? TextColor : Color.White;
                cloud.BackColor = c ? UiTheme.Accent : UiTheme.Surface; cloud.ForeColor = c ? Color.White : TextColor;
            };
            local.Click += show; cloud.Click += show;
            bar.Controls.Add(local); bar.Controls.Add(cloud);
            // Runs before BuildLayout adds the panels to root, so Parent is null here and only
            // visibility and colours are applied.
            show(local, EventArgs.Empty);
            return bar;
        }

        private ListView BuildList() {
            var lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false, MultiSelect = false };
            foreach (var c in new[] { "主机", "端口", "协议", "用户", "状态", "延迟" }) lv.Columns.Add(c, c == "主机" ? 200 : 90);
            var cms = new ContextMenuStrip();
            // Cleared and rebuilt each time so the items track the selection, as in the menu bar.
            cms.Opening += (_, e) => { cms.Items.Clear(); cms.Items.AddRange(LocalMenuItems()); e.Cancel = false; };
            lv.ContextMenuStrip = cms;
            lv.DoubleClick += (_, __) => { if (_doubleClickConnect) ConnectSelected(); };
            return lv;
        }

        private void LoadAll() {
            _servers.Clear(); _servers.AddRange(ServerStorage.Load());
            RefreshList();
            // The periodic check starts only after the first load, so it never probes a list that
            // has not been read yet.
            _onlineTimer.Start();
        }

        private void RefreshList() {
            // Rows are rebuilt from scratch; the selection is restored by Id.
            var keep = Sel?.Id;
            _list.BeginUpdate(); _list.Items.Clear();
            // While locked no rows are added, which also leaves Sel null for edit, delete and
            // connect.
            if (_unlocked) foreach (var s in _servers) {
                string st; int ms;
                _list.Items.Add(new ListViewItem(new[] { s.Host ?? "", s.PortStr, s.Proto ?? "", s.User ?? "",
                    _status.TryGetValue(s.Id, out st) ? st : "未检测", _latency.TryGetValue(s.Id, out ms) ? ms + " ms" : "" }) {
                    // A host never checked has no status entry, so st stays null and keeps the
                    // normal colour.
                    Tag = s, ForeColor = st == "离线" ? Color.Firebrick : TextColor }).Selected = s.Id == keep;
            }
            _list.EndUpdate();
        }

        private void AddServer() {
            if (!_unlocked) return;
            using (var dlg = new ServerEditDialog(null, "rdp"))
                if (dlg.ShowDialog(this) == DialogResult.OK) { _servers.Add(dlg.Result); ServerStorage.Save(_servers); RefreshList(); }
        }
        private void EditServer() {
            var s = Sel; if (s == null) return;
            using (var dlg = new ServerEditDialog(s, null))
                if (dlg.ShowDialog(this) == DialogResult.OK) {
                    // Replaced by Id; if the entry vanished meanwhile nothing is replaced, but the
                    // list is still saved.
                    int i = _servers.FindIndex(x => x.Id == s.Id); if (i >= 0) _servers[i] = dlg.Result;
                    ServerStorage.Save(_servers); RefreshList();
                }
        }
        private void DeleteServer() {
            var s = Sel; if (s == null) return;
            if (MessageBox.Show(this, "确认删除 " + s.Host + ":" + s.PortStr + "？", "删除确认", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            _servers.RemoveAll(x => x.Id == s.Id);
            ServerStorage.Save(_servers); RefreshList();
        }

        private void OnServerFormKeyDown(object sender, KeyEventArgs e) {
            // KeyPreview sends every key here first; acting only when the list has focus leaves
            // Delete and Enter alone in other controls.
            if (!_list.Focused) return;
            if (e.KeyCode == Keys.Delete) { e.Handled = true; DeleteServer(); }
            else if (e.KeyCode == Keys.Enter) { e.Handled = true; ConnectSelected(); }
        }

        /// <summary>
        /// Copies the list so edits during the check do not change what is probed.
        /// </summary>
        private void RefreshOnlineAsync() { RefreshOnlineAsync(_servers.ToList(), "连通检测完成。", false); }

        private async void RefreshOnlineAsync(List<ServerEntry> list, string message, bool notifyOffline) {
            if (!_unlocked || list.Count == 0) return;
            _statusLabel.Text = string.Format("正在检测 {0} 台主机的连通性…", list.Count);
            // AsOrdered keeps results in input order; each probe waits at most 2000 ms. A port
            // that does not parse is probed as 0.
            var results = await Task.Run(() => list.AsParallel().AsOrdered().Select(s => {
                int port; int.TryParse(s.PortStr, out port);
                var sw = Stopwatch.StartNew();
                var r = RdpBatchManager.ProbeTcp(RdpBatchManager.PickHost(s), port, 2000);
                return new { s, r.ok, ms = (int)sw.ElapsedMilliseconds };
            }).ToList());
            if (IsDisposed) return;
            foreach (var r in results) {
                _status[r.s.Id] = r.ok ? "在线" : "离线";
                // A failed probe drops the old latency so no stale value is shown.
                if (r.ok) _latency[r.s.Id] = r.ms; else _latency.Remove(r.s.Id);
            }
            RefreshList();
            var offline = results.Where(r => !r.ok).Select(r => (r.s.Host ?? "") + ":" + r.s.PortStr).ToList();
            _statusLabel.Text = message + string.Format(" 在线 {0}，离线 {1}。", results.Count - offline.Count, offline.Count);
            if (notifyOffline && offline.Count > 0)
                MessageBox.Show(this, "以下主机离线：\r\n" + Net35.Join("\r\n", offline), "连通检测", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void LockList() {
            if (!_unlocked) return;
            // The first lock requires setting a master password; cancelling or leaving it empty
            // leaves the list unlocked.
            if (!MasterVault.HasPassword) {
                var pwd = Prompt("设置主密码", "首次锁定，请设置解锁用的主密码：");
                if (string.IsNullOrEmpty(pwd)) return;
                MasterVault.SetPassword(pwd);
            }
            // The view changes through the MasterVault.Locked event, handled by LockView.
            MasterVault.Lock();
        }

        private void LockView() {
            if (IsDisposed) return;
            _unlocked = false;
            // Rows are cleared with _unlocked already false, then the list is hidden.
            RefreshList(); _list.Visible = false;
            _statusLabel.Text = "主机列表已锁定，请从「安全」菜单解锁。";
        }

        private void UnlockView() {
            if (_unlocked) return;
            var pwd = Prompt("解锁主机列表", "请输入主密码：");
            // Cancel returns null and does nothing; an empty entry still goes to Verify.
            if (pwd == null) return;
            if (!MasterVault.Verify(pwd)) { MessageBox.Show(this, "主密码错误，列表仍保持锁定。", "安全锁", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            _unlocked = true; _list.Visible = true; RefreshList();
            _statusLabel.Text = "主机列表已解锁。";
        }

        private string Prompt(string title, string label) {
            using (var dlg = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(300, 100), MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false }) {
                var tb = new TextBox { Location = new Point(12, 34), Width = 276, UseSystemPasswordChar = true };
                var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(132, 66) };
                var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(213, 66) };
                dlg.Controls.AddRange(new Control[] { new Label { Text = label, Location = new Point(12, 12), AutoSize = true }, tb, ok, cancel });
                dlg.AcceptButton = ok; dlg.CancelButton = cancel;
                return dlg.ShowDialog(this) == DialogResult.OK ? tb.Text : null;
            }
        }

        private void ConnectSelected() {
            var s = Sel; if (s == null) return;
            try {
                // Any protocol other than rdp, ftp or sftp, including null, opens SSH.
                if (s.Proto == "rdp")       RemoteService.LaunchRdp(s, "全屏");
                else if (s.Proto == "ftp")  RemoteService.LaunchFtp(s);
                else if (s.Proto == "sftp") RemoteService.LaunchSftp(s);
                else                        RemoteService.LaunchSsh(s);
                _statusLabel.Text = "已发起连接: " + RdpBatchManager.PickHost(s) + ":" + s.PortStr;
            } catch (Exception ex) { MessageBox.Show(this, ex.Message, "连接失败"); }
        }

        private void BatchConnect() {
            var s = Sel; if (s == null) return;
            if (s.Proto != "rdp") { MessageBox.Show(this, "批量连接仅支持 RDP 主机。", "提示"); return; }
            using (var dlg = new Form { Text = "批量连接 " + s.Host, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(300, 160), MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false }) {
                // Count 1 to 50; interval 300 to 2000 ms in steps of 100.
                var count = new NumericUpDown { Location = new Point(120, 10), Width = 80, Minimum = 1, Maximum = 50, Value = 2 };
                var interval = new NumericUpDown { Location = new Point(120, 40), Width = 80, Minimum = 300, Maximum = 2000, Increment = 100, Value = 1000 };
                var autoClose = new CheckBox { Text = "15 秒后自动关闭", Location = new Point(12, 72), AutoSize = true };
                var autoSkip = new CheckBox { Text = "自动跳过会话选择", Location = new Point(150, 72), AutoSize = true };
                var ok = new Button { Text = "开始", DialogResult = DialogResult.OK, Location = new Point(132, 120) };
                var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(213, 120) };
                dlg.Controls.AddRange(new Control[] { new Label { Text = "连接数量", Location = new Point(12, 13), AutoSize = true }, count,
                    new Label { Text = "间隔（毫秒）", Location = new Point(12, 43), AutoSize = true }, interval, autoClose, autoSkip, ok, cancel });
                dlg.AcceptButton = ok; dlg.CancelButton = cancel;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // On failure the status bar shows only the first line of the message, and the
                // message box shows all of it.
                RdpBatchManager.Start(s, (int)count.Value, (int)interval.Value, autoClose.Checked, autoSkip.Checked, "窗口", this,
                    (t, m) => _statusLabel.Text = m,
                    (t, m) => { _statusLabel.Text = m.Split('\r')[0]; MessageBox.Show(this, m, "批量连接失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); },
                    (t, m) => _statusLabel.Text = m);
            }
        }
    }
}
