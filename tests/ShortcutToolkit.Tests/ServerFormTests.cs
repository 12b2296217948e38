/*
 * Exercises ServerStorage, ServerEditDialog, ServerForm and MasterVault against the real data
 * directory, which the constructor empties before each test while keeping the AES key files.
 * Storage tests inspect the JSON on disk: passwords appear only as "enc1:" values, entries with an
 * undecryptable password survive a load and save, and unparseable content ends up in a ".bad"
 * file. Form tests reach private fields and methods through TestSupport's reflection helpers and
 * pump messages so asynchronous checks and lock events reach the UI.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ShortcutToolkit.Forms;
using ShortcutToolkit.Models;
using ShortcutToolkit.Services;
using Xunit;
using static ShortcutToolkit.Tests.TestSupport;

namespace ShortcutToolkit.Tests
{
    public class ServerFormTests
    {
        /// <summary>
        /// Runs before every test, since xUnit builds a new instance per test, so no test sees
        /// another's saved servers or master hash.
        /// </summary>
        public ServerFormTests() { ClearData(); }

        [Fact]
        public void StoreKeepsPasswordsOnlyEncrypted()
        {
            var e = new ServerEntry { Host = "host-a", Host2 = "host-b", Port = 3390, User = "admin", Password = "s3cret" };
            e.Extra["defaultLine"] = "netcom";
            ServerStorage.Save(new List<ServerEntry> { e });
            var text = File.ReadAllText(AppPaths.ServersPath);
            Assert.DoesNotContain("s3cret", text);
            // The quote before enc1: shows the encrypted value is stored as a whole JSON string.
            Assert.Contains("\"enc1:", text);
            var back = ServerStorage.Load().Single();
            // A round trip must restore every field, including the decrypted password and the
            // Extra value.
            Assert.Equal(new[] { "host-a", "host-b", "3390", "admin", "s3cret", "netcom" },
                new[] { back.Host, back.Host2, back.PortStr, back.User, back.Password, back.Extra["defaultLine"].ToString() });
        }

        [Fact]
        public void UnreadableHostsAreNotLostByTheNextSave()
        {
            // A value in the encrypted format that Load cannot turn back into a password; the
            // entry must still load with its host, and the next save must write this exact value
            // back rather than drop or blank it.
            var undecryptable = "enc1:" + new string('0', 32) + ":" + new string('0', 30);
            File.WriteAllText(AppPaths.ServersPath, "[{\"Id\":\"a\",\"Host\":\"h1\",\"Password\":\"" + undecryptable + "\"}]");
            var list = ServerStorage.Load();
            Assert.Equal("h1", list.Single().Host);
            ServerStorage.Save(list);
            Assert.Contains(undecryptable, File.ReadAllText(AppPaths.ServersPath));

            // Truncated JSON: Load yields an empty list instead of throwing.
            File.WriteAllText(AppPaths.ServersPath, "[{\"Id\":\"a\",");
            Assert.Empty(ServerStorage.Load());
            ServerStorage.Save(new List<ServerEntry>());
            // Saving an empty list over unparseable content must not lose it; the original text is
            // found in the ".bad" file.
            Assert.Equal("[{\"Id\":\"a\",", File.ReadAllText(AppPaths.ServersPath + ".bad"));
        }

        [Fact]
        public void EditDialogRefusesEmptyHostAndSavedHostsShowAfterRestart()
        {
            var dlg = new ServerEditDialog(null, "ssh");
            // With an empty host Accept returns false and leaves Result null.
            Assert.False((bool)Call(dlg, "Accept"));
            Assert.Null(dlg.Result);
            Get<TextBox>(dlg, "_host").Text = "box1";
            Get<TextBox>(dlg, "_password").Text = "pw";
            Assert.True((bool)Call(dlg, "Accept"));
            // No port was typed, so the "ssh" protocol's default 22 is filled in.
            Assert.Equal("22", dlg.Result.PortStr);
            // Editing an existing entry must keep its Id, so a save replaces rather than
            // duplicates it.
            var edit = new ServerEditDialog(dlg.Result, null);
            Get<TextBox>(edit, "_port").Text = "2222";
            // Index 1 of the line combo maps to defaultLine "netcom", checked after reload.
            Get<ComboBox>(edit, "_line").SelectedIndex = 1;
            Assert.True((bool)Call(edit, "Accept"));
            Assert.Equal(dlg.Result.Id, edit.Result.Id);
            ServerStorage.Save(new List<ServerEntry> { edit.Result });

            using (var f = new ServerForm())
            {
                f.Show();
                var item = Get<ListView>(f, "_list").Items.Cast<ListViewItem>().Single();
                // The first three columns are host, port and protocol.
                Assert.Equal(new[] { "box1", "2222", "ssh" }, item.SubItems.Cast<ListViewItem.ListViewSubItem>().Take(3).Select(s => s.Text));
                Assert.Equal("netcom", ((ServerEntry)item.Tag).Extra["defaultLine"]);
                Assert.Equal("pw", ((ServerEntry)item.Tag).Password);
            }
        }

        [Fact]
        public void OnlineCheckMarksListenerOnlineAndClosedPortOfflineAndKeepsSelection()
        {
            var listener = Listen();
            var up = new ServerEntry { Id = "up", Host = "127.0.0.1", Port = listener.Port(), Proto = "ssh" };
            var down = new ServerEntry { Id = "down", Host = "127.0.0.1", Port = FreePort(), Proto = "ssh" };
            ServerStorage.Save(new List<ServerEntry> { up, down });
            using (var f = new ServerForm())
            {
                f.Show();
                var list = Get<ListView>(f, "_list");
                // Selects the second row so the refresh can be checked to keep the selection.
                list.Items[1].Selected = true;
                // The arguments are the entries to probe, the prefix of the summary text and a
                // false flag, matched by name and count through reflection.
                Call(f, "RefreshOnlineAsync", new List<ServerEntry> { up, down }, "检测完成。", false);
                var status = Get<Dictionary<string, string>>(f, "_status");
                // Results arrive asynchronously; pumping lets them be applied to the form.
                PumpUntil(() => status.Count == 2);
                Assert.Equal("在线", status[up.Id]);
                Assert.Equal("离线", status[down.Id]);
                Assert.Contains("检测完成。 在线 1，离线 1", Get<Label>(f, "_statusLabel").Text);
                Assert.Equal("down", ((ServerEntry)list.SelectedItems.Cast<ListViewItem>().Single().Tag).Id);
            }
            listener.Stop();
        }

        [Fact]
        public void LockHidesListAndOnlyTheMasterPasswordVerifies()
        {
            MasterVault.SetPassword("master-pw");
            // master.hash must not contain the plain password.
            Assert.DoesNotContain("master-pw", File.ReadAllText(Path.Combine(AppPaths.DataDir, "master.hash")));
            using (var f = new ServerForm())
            {
                f.Show();
                // Locking is a MasterVault call, so the open form must react to it by clearing
                // _unlocked and hiding the list.
                MasterVault.Lock();
                Assert.False(Get<bool>(f, "_unlocked"));
                Assert.False(Get<ListView>(f, "_list").Visible);
            }
            Assert.False(MasterVault.Verify("wrong"));
            Assert.True(MasterVault.Verify("master-pw"));
        }
    }
}
