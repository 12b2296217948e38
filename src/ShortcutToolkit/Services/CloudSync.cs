/*
 * Keeps the cloud copy of the host list in CloudServers and moves it through CloudAuth.Call.
 * Loading decrypts passwords marked "enc1:" with a key derived from the cloud password and the
 * email. Saving clones every entry and encrypts the non-empty passwords only in the clones, so the
 * in-memory list keeps plain text. The upload methods change CloudServers first and then PUT the
 * whole list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    /// <summary>云端主机列表。主机密码用云端密码+邮箱派生的密钥加密后才离开本机。</summary>
    public class CloudSync
    {
        private readonly CloudAuth _auth;

        /// <summary>与 ServerForm 共享的同一个列表对象。</summary>
        public List<ServerEntry> CloudServers { get; } = new List<ServerEntry>();

        public CloudSync(CloudAuth auth) { _auth = auth; }

        public (bool ok, string err) LoadCloudServers(string pwd, string email)
        {
            var (ok, msg, res) = _auth.Call("GET", "/api/servers", null);
            if (!ok) return (false, msg);
            try
            {
                var key = CloudKey(pwd, email);
                // A reply without a servers array loads as an empty list.
                var list = (res["servers"] as JArray)?.ToObject<List<ServerEntry>>() ?? new List<ServerEntry>();
                foreach (var s in list)
                    if (s.Password != null && s.Password.StartsWith("enc1:")) s.Password = ServerStorage.Decrypt(s.Password.Substring(5), key);
                // The list is replaced only after every decryption succeeds, so a wrong key leaves
                // the previous list in place.
                CloudServers.Clear();
                CloudServers.AddRange(list);
                return (true, "");
            }
            catch (CryptographicException) { return (false, "云端数据解密失败（云端密码或邮箱不一致）"); }
        }

        public (bool ok, string err) SaveCloudServers(string pwd, string email)
        {
            var key = CloudKey(pwd, email);
            // Clone first so that encryption changes only the copies being sent, not the shared
            // list.
            var copy = CloudServers.ToList().Select(s => s.Clone()).ToList();
            foreach (var s in copy)
                if (!string.IsNullOrEmpty(s.Password)) s.Password = "enc1:" + ServerStorage.Encrypt(s.Password, key);
            var (ok, msg, _) = _auth.Call("PUT", "/api/servers", new { servers = copy });
            return (ok, msg);
        }

        /// <summary>按 host:port 替换已有条目，否则追加，然后保存。</summary>
        public (bool ok, string err) UploadSingleServer(ServerEntry entry, string pwd, string email)
        {
            // Host and port identify an entry: null and empty hosts match each other, and PortStr
            // makes an ssh entry with a null Port match one with port 22.
            int i = CloudServers.FindIndex(s => (s.Host ?? "") == (entry.Host ?? "") && s.PortStr == entry.PortStr);
            // The caller's object is stored itself, not a copy, so later edits to it show up in
            // CloudServers.
            if (i >= 0) CloudServers[i] = entry; else CloudServers.Add(entry);
            return SaveCloudServers(pwd, email);
        }

        /// <summary>用本地列表整体替换云端列表，然后保存。</summary>
        public (bool ok, string err) UploadAllServers(List<ServerEntry> list, string pwd, string email)
        {
            CloudServers.Clear();
            // The list is copied, but its entries are the caller's objects.
            CloudServers.AddRange(list);
            return SaveCloudServers(pwd, email);
        }

        private static byte[] CloudKey(string pwd, string email)
        {
            // The email is trimmed and lower-cased, so its case and surrounding spaces do not
            // change the key.
            var salt = Encoding.UTF8.GetBytes("ShortcutToolkit.cloud:" + (email ?? "").Trim().ToLowerInvariant());
            // PBKDF2 with 10 000 iterations yields a 32-byte key. A different password or email
            // gives a different key, which makes decryption of existing entries fail.
            using (var kdf = new Rfc2898DeriveBytes(pwd ?? "", salt, 10000)) return kdf.GetBytes(32);
        }
    }
}
