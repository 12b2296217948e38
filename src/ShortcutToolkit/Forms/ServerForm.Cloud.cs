using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;

namespace ShortcutToolkit.Forms {
    // 云端面板：登录、云端列表及其右键菜单、同步状态，以及状态栏公告。
    public partial class ServerForm {
        /// <summary>
        /// Shared by the sync service, the ads request and the login-history query; it is never
        /// replaced.
        /// </summary>
        private readonly CloudAuth _cloudAuth = new CloudAuth();
        private CloudSync _cloudSync;
        private bool _cloudLoggedIn;
        /// <summary>
        /// Kept after a successful login because every sync and upload call needs the password
        /// again; cleared on logout.
        /// </summary>
        private string _cloudPassword;
        private ListView _cloudList;
        private CheckBox _cloudAutoSyncCb;
        private TextBox _cloudEmailTb, _cloudPwdTb;
        private Label _cloudStatusLabel, _cloudUserLabel;
        private FlowLayoutPanel _cloudLoginBar, _cloudUserBar;
        private readonly List<string> _adsTexts = new List<string>();
        private int _adsIndex;

        /// <summary>
        /// Needs _cloudContentPanel to exist already, so BuildMainPanels creates the panels before
        /// calling this.
        /// </summary>
        private void BuildCloudPanel() {
            _cloudSync = new CloudSync(_cloudAuth);
            _cloudEmailTb = new TextBox { Width = 180, Text = _cloudAuth.Config.Email };
            _cloudPwdTb = new TextBox { Width = 140, UseSystemPasswordChar = true };
            var login = new Button { Text = "登录", AutoSize = true };
            login.Click += (_, __) => DoCloudLogin();
            _cloudLoginBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
            _cloudLoginBar.Controls.AddRange(new Control[] { CloudLabel("邮箱"), _cloudEmailTb, CloudLabel("密码"), _cloudPwdTb, login });
            _cloudUserLabel = CloudLabel("");
            // Only the mode "auto" starts with the box ticked; SyncToCloud reads the box, not the
            // mode.
            _cloudAutoSyncCb = new CheckBox { Text = "自动同步", AutoSize = true, Checked = _cloudSyncMode == "auto", Margin = new Padding(8, 6, 0, 0) };
            _cloudUserBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Visible = false };
            _cloudUserBar.Controls.AddRange(new Control[] { _cloudUserLabel, CloudButton("退出登录", DoCloudLogout), CloudButton("立即同步", DoSyncNow), CloudButton("登录历史", ShowCloudLog), _cloudAutoSyncCb });
            _cloudStatusLabel = new Label { Dock = DockStyle.Top, Height = 22, ForeColor = UiTheme.MutedText, Text = "未登录云端。" };
            _cloudList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false };
            foreach (var c in new[] { "主机", "端口", "协议", "用户", "更新时间" }) _cloudList.Columns.Add(c, c == "主机" ? 200 : 100);
            _cloudList.DoubleClick += (_, __) => ConnectCloudSelected();
            _cloudList.ContextMenuStrip = new ContextMenuStrip {
                Items = {
                    { "新增", null, (_, __) => AddCloudServer() },
                    { "编辑", null, (_, __) => EditCloudServer() },
                    { "删除", null, (_, __) => DeleteCloudServer() },
                    { "连接", null, (_, __) => ConnectCloudSelected() },
                    new ToolStripSeparator(),
                    { "复制到本地", null, (_, __) => CopyCloudToLocal() },
                    { "全部加载到本地", null, (_, __) => CopyAllCloudToLocal() }
                }
            };
            // The Fill list is added first and the bars last. Docking lays out the last-added
            // control first, so from the top the order is login bar, user bar, status label, then
            // the list filling the rest.
            _cloudContentPanel.Controls.Add(_cloudList);
            _cloudContentPanel.Controls.Add(_cloudStatusLabel);
            _cloudContentPanel.Controls.Add(_cloudUserBar);
            _cloudContentPanel.Controls.Add(_cloudLoginBar);
        }

        private static Label CloudLabel(string text) { return new Label { Text = text, AutoSize = true, Margin = new Padding(3, 7, 3, 0) }; }
        private static Button CloudButton(string text, Action a) { var b = new Button { Text = text, AutoSize = true }; b.Click += (_, __) => a(); return b; }

        private async void DoCloudLogin() {
            string email = _cloudEmailTb.Text.Trim(), pwd = _cloudPwdTb.Text;
            // Email is trimmed but the password is taken as typed; a blank email or empty password
            // stops before any request.
            if (Net35.IsWhite(email) || string.IsNullOrEmpty(pwd)) { UpdateCloudStatus("请输入邮箱和密码。"); return; }
            UpdateCloudStatus("正在登录…");
            var login = await Task.Run(() => _cloudAuth.Login(email, pwd));
            // The form may have closed during the await, and touching its controls then would
            // throw.
            if (IsDisposed) return;
            if (!login.ok) { UpdateCloudStatus("登录失败"); MessageBox.Show(this, login.msg, "云端登录", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            _cloudLoggedIn = true; _cloudPassword = pwd; _cloudPwdTb.Text = "";
            _cloudUserLabel.Text = "已登录：" + email;
            _cloudLoginBar.Visible = false; _cloudUserBar.Visible = true;
            UpdateCloudStatus("正在加载云端列表…");
            var load = await Task.Run(() => _cloudSync.LoadCloudServers(pwd, email));
            if (IsDisposed) return;
            // Refreshed even when loading failed, showing whatever CloudSync holds.
            _cloudServers = _cloudSync.CloudServers; RefreshCloudList();
            UpdateCloudStatus(load.ok ? string.Format("已加载云端 {0} 台服务器。", _cloudServers.Count) : "加载云端列表失败: " + load.err);
        }

        private void DoCloudLogout() {
            var auth = _cloudAuth;
            // Logout is not awaited; local state is cleared at once whatever the server replies.
            Task.Run(() => auth.Logout());
            _cloudLoggedIn = false; _cloudPassword = null;
            // _cloudServers is the same list as CloudSync's, so this empties both.
            _cloudSync.CloudServers.Clear(); _cloudServers = _cloudSync.CloudServers; RefreshCloudList();
            _cloudLoginBar.Visible = true; _cloudUserBar.Visible = false;
            UpdateCloudStatus("已退出登录。");
        }

        private string GetCloudPassword() { return _cloudPassword; }

        private void UpdateCloudStatus(string text) { _cloudStatusLabel.Text = text; }

        private void RefreshCloudList() {
            _cloudList.BeginUpdate(); _cloudList.Items.Clear();
            foreach (var s in _cloudServers)
                _cloudList.Items.Add(new ListViewItem(new[] { s.Host ?? "", s.PortStr, s.Proto ?? "", s.User ?? "", s.UpdatedAt ?? "" }) { Tag = s });
            _cloudList.EndUpdate();
        }

        private void InitAdsMarquee() {
            var timer = new Timer { Interval = _adsRefreshMs };
            timer.Tick += (_, __) => LoadAds(timer);
            _adsMarquee.Click += (_, __) => { try { Process.Start(new ProcessStartInfo(_adsLink) { UseShellExecute = true }); } catch { } };
            _adsMarquee.Passed += (_, __) => ShowAd(_adsIndex + 1);
            FormClosed += (_, __) => timer.Dispose();
            LoadAds(timer);
        }

        private async void LoadAds(Timer timer) {
            // Stopped while the request is in flight so a slow reply cannot overlap the next tick;
            // restarted at the end on every path.
            timer.Stop();
            var auth = _cloudAuth;
            var r = await Task.Run(() => auth.Call("GET", "/api/ads", null));
            if (IsDisposed) return;
            // Items with blank text are dropped; a failed call or a missing items array counts as
            // no ads.
            var items = r.ok ? (r.res["items"] as JArray)?.Where(a => !Net35.IsWhite((string)a["text"])).ToList() : null;
            if (items != null && items.Count > 0) {
                // Links and texts are filled in the same order so one index addresses both; a
                // missing link becomes "" and ShowAd substitutes the fallback.
                _adsLinks.Clear(); _adsLinks.AddRange(items.Select(a => (string)a["link"] ?? ""));
                _adsTexts.Clear(); _adsTexts.AddRange(items.Select(a => (string)a["text"]));
                ShowAd(0);
                timer.Interval = _adsRefreshMs;
            } else {
                _adsTexts.Clear(); _adsMarquee.MarqueeText = _fallbackAdsText; _adsLink = _fallbackAdsLink;
                // Only a failed request uses the shorter retry interval; a successful but empty
                // reply waits the normal interval.
                timer.Interval = r.ok ? _adsRefreshMs : _adsRetryMs;
            }
            timer.Start();
        }

        // 一次滚动一条公告，点击打开正在显示的那条的链接；滚出后换下一条。
        private void ShowAd(int i) {
            if (_adsTexts.Count == 0) return;
            // Wraps around: with 3 ads, the pass after index 2 calls ShowAd(3) and shows index 0.
            _adsIndex = i % _adsTexts.Count;
            _adsMarquee.MarqueeText = _adsTexts[_adsIndex];
            _adsLink = Net35.IsWhite(_adsLinks[_adsIndex]) ? _fallbackAdsLink : _adsLinks[_adsIndex];
        }
    }
}
