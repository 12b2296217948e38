/*
 * Modal form that edits a copy of a host entry, or builds a new one, and exposes it as Result only
 * after validation passes. The constructor fills the fields from the entry or from defaults, lays
 * out label/editor pairs in a two-column table, and wires OK to Accept. Accept checks the host and
 * port, clones the given entry so that its Id and other Extra keys carry over, and writes the
 * edited fields onto the clone. The entry passed in is not modified by this form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Forms {
    /// <summary>新增/编辑主机：协议、主机、第二线路、默认线路、端口、用户、密码。</summary>
    public class ServerEditDialog : Form {
        private readonly ServerEntry _entry;
        private readonly ComboBox _proto = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        private readonly ComboBox _line = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        private readonly TextBox _host = new TextBox { Width = 220 }, _host2 = new TextBox { Width = 220 }, _port = new TextBox { Width = 220 };
        private readonly TextBox _user = new TextBox { Width = 220 }, _password = new TextBox { Width = 220, UseSystemPasswordChar = true };
        private readonly Label _error = new Label { AutoSize = true, ForeColor = Color.Firebrick };

        public ServerEntry Result { get; private set; }

        public ServerEditDialog(ServerEntry entry, string defaultProto) {
            _entry = entry;
            Text = entry == null ? "新增主机" : "编辑主机";
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _proto.Items.AddRange(new object[] { "rdp", "ssh", "sftp", "ftp" });
            _line.Items.AddRange(new object[] { "电信（主机）", "网通（第二线路）" });
            // If the stored protocol is not one of the four items, nothing is selected, and the
            // next line falls back to the first item.
            _proto.SelectedItem = entry?.Proto ?? defaultProto ?? "rdp";
            if (_proto.SelectedIndex < 0) _proto.SelectedIndex = 0;
            object line = null;
            // Only the exact text "netcom" selects the second line. A null Extra, a missing key or
            // any other value selects the first line. The stored object is compared as text
            // whatever its runtime type.
            _line.SelectedIndex = entry?.Extra != null && entry.Extra.TryGetValue("defaultLine", out line) && Convert.ToString(line) == "netcom" ? 1 : 0;
            _host.Text = entry?.Host; _host2.Text = entry?.Host2; _port.Text = entry?.Port?.ToString();
            _user.Text = entry?.User; _password.Text = entry?.Password;
            var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(10) };
            var rows = new List<KeyValuePair<string, Control>> {
                new KeyValuePair<string, Control>("协议", _proto), new KeyValuePair<string, Control>("主机", _host),
                new KeyValuePair<string, Control>("第二线路", _host2), new KeyValuePair<string, Control>("默认线路", _line),
                new KeyValuePair<string, Control>("端口（空=默认）", _port), new KeyValuePair<string, Control>("用户", _user),
                new KeyValuePair<string, Control>("密码", _password) };
            // The panel has two columns and fills row by row, so each label goes in column 0 and
            // its editor in column 1.
            foreach (var r in rows) { grid.Controls.Add(new Label { Text = r.Key, AutoSize = true, Anchor = AnchorStyles.Left }); grid.Controls.Add(r.Value); }
            var ok = new Button { Text = "确定", Name = "ok" }; var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel };
            // OK has no DialogResult of its own. When Accept fails, the dialog stays open and
            // shows the error; only success sets OK, which closes it.
            ok.Click += (_, __) => { if (Accept()) DialogResult = DialogResult.OK; };
            grid.Controls.Add(_error); grid.SetColumnSpan(_error, 2);
            var buttons = new FlowLayoutPanel { AutoSize = true, Controls = { ok, cancel } };
            grid.Controls.Add(buttons); grid.SetColumnSpan(buttons, 2);
            Controls.Add(grid);
            AcceptButton = ok; CancelButton = cancel;
        }

        private bool Accept() {
            if (Net35.IsWhite(_host.Text)) { _error.Text = "主机不能为空。"; return false; }
            int port = 0;
            // A blank port is stored as null, meaning the protocol default. Otherwise the trimmed
            // text must parse into 1..65535, so "0", "70000" and "22a" are all rejected.
            if (!Net35.IsWhite(_port.Text) && (!int.TryParse(_port.Text.Trim(), out port) || port < 1 || port > 65535)) { _error.Text = "端口应为 1~65535。"; return false; }
            // The JSON round-trip clone keeps an existing entry's Id, UpdatedAt and any other
            // Extra keys. A new entry gets a fresh tick-based Id.
            var r = _entry == null ? new ServerEntry() : _entry.Clone();
            r.Proto = (string)_proto.SelectedItem; r.Host = _host.Text.Trim(); r.Host2 = _host2.Text.Trim();
            r.Port = Net35.IsWhite(_port.Text) ? (int?)null : port;
            // Unlike the other text fields, the password is stored untrimmed.
            r.User = _user.Text.Trim(); r.Password = _password.Text;
            // The key is always written, so every accepted entry has an explicit defaultLine.
            r.Extra["defaultLine"] = _line.SelectedIndex == 1 ? "netcom" : "telecom";
            r.UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Result = r;
            return true;
        }
    }
}
