/*
 * Loads and saves the server entry list as indented JSON, encrypting passwords with AES on save
 * and decrypting them on load. In memory passwords are plain text; on disk they carry an enc1:
 * prefix followed by hex IV and ciphertext. The cipher key comes from MasterVault.GetActiveKey
 * unless one is passed in. A separate 32-byte key is read from or created in _aes.key when the
 * type initialises, and GetMachineKey returns it. Save writes a temporary file and swaps it in, so
 * a failed write leaves the previous file intact.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    /// <summary>服务器账号 JSON 持久化 + 密码 AES 加密（主机密码保险库）。</summary>
    public static class ServerStorage
    {
        internal static byte[] GetMachineKey() { return Key; }

        /// <summary>
        /// Returns the Windows MachineGuid without hyphens and in lowercase, or null if it is
        /// missing, blank or unreadable.
        /// </summary>
        public static string GetHardwareId()
        {
            try
            {
                using (var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    var v = regKey?.GetValue("MachineGuid") as string;
                    if (!Net35.IsWhite(v)) return v.Trim().Replace("-", "").ToLowerInvariant();
                }
            }
            catch { }
            return null;
        }

        internal static byte[] GetCryptoKey()
        {
            return MasterVault.GetActiveKey();
        }

        private static readonly byte[] Key = LoadOrCreateKey();

        /// <summary>
        /// Reads the key as hex from _aes.key. If the file is missing or fails to parse, it creates
        /// 32 random bytes and writes them there as lowercase hex.
        /// </summary>
        private static byte[] LoadOrCreateKey()
        {
            var keyFile = Path.Combine(AppPaths.DataDir, "_aes.key");
            if (File.Exists(keyFile))
            {
                try { return HexToBytes(File.ReadAllText(keyFile).Trim()); } catch { }
            }
            var key = new byte[32];
            RandomNumberGenerator.Create().GetBytes(key);
            File.WriteAllText(keyFile, BitConverter.ToString(key).Replace("-", "").ToLowerInvariant());
            return key;
        }

        public static List<ServerEntry> Load()
        {
            try
            {
                if (!File.Exists(AppPaths.ServersPath)) return new List<ServerEntry>();
                var json = File.ReadAllText(AppPaths.ServersPath);
                var list = JsonConvert.DeserializeObject<List<ServerEntry>>(json) ?? new List<ServerEntry>();
                foreach (var s in list) DecryptPasswords(s);
                return list;
            }
            catch
            {
                // 读不出的文件另存一份，之后的 Save 不会让它丢失
                File.Copy(AppPaths.ServersPath, AppPaths.ServersPath + ".bad", true);
                return new List<ServerEntry>();
            }
        }

        public static void Save(List<ServerEntry> list)
        {
            // Works on JSON clones so the caller's entries keep their plain passwords.
            var copy = list.Select(Clone).ToList();
            foreach (var s in copy) EncryptPasswords(s);
            string tmp = AppPaths.ServersPath + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(copy, Formatting.Indented));
            // Replace needs an existing target, so the very first save moves the temp file into
            // place instead.
            if (File.Exists(AppPaths.ServersPath)) File.Replace(tmp, AppPaths.ServersPath, null);
            else File.Move(tmp, AppPaths.ServersPath);
        }

        private static ServerEntry Clone(ServerEntry s)
        {
            var json = JsonConvert.SerializeObject(s);
            return JsonConvert.DeserializeObject<ServerEntry>(json);
        }

        private static void EncryptPasswords(ServerEntry s)
        {
            // Values already marked enc1:, such as ones Load could not decrypt, are left as they
            // are so they are not encrypted twice.
            if (!string.IsNullOrEmpty(s.Password) && !s.Password.StartsWith("enc1:"))
                s.Password = "enc1:" + Encrypt(s.Password);
        }

        private static void DecryptPasswords(ServerEntry s)
        {
            if (s.Password != null && s.Password.StartsWith("enc1:"))
                try { s.Password = Decrypt(s.Password.Substring(5)); }
                catch { } // 解不开时保留密文，Save 原样写回
        }
        internal static string Encrypt(string plain, byte[] key = null)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key ?? GetCryptoKey();
                // A fresh random IV per call, written as hex before the colon, so the same
                // password encrypts differently each time.
                aes.GenerateIV();
                using (var enc = aes.CreateEncryptor())
                {
                    var p = Encoding.UTF8.GetBytes(plain);
                    var c = enc.TransformFinalBlock(p, 0, p.Length);
                    return aes.IV.ToHex() + ":" + c.ToHex();
                }
            }
        }

        internal static string Decrypt(string payload, byte[] key = null)
        {
            var parts = payload.Split(new[] { ':' });
            // A payload without exactly one colon decrypts to an empty string.
            if (parts.Length != 2) return "";
            var iv = HexToBytes(parts[0]);
            var data = HexToBytes(parts[1]);
            using (var aes = Aes.Create())
            {
                aes.Key = key ?? GetCryptoKey();
                aes.IV = iv;
                using (var dec = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(dec.TransformFinalBlock(data, 0, data.Length));
            }
        }

        private static byte[] HexToBytes(string hex)
        {
            // Two hex digits per byte; an odd trailing digit is ignored.
            var b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }
    }

    internal static class ByteExt
    {
        public static string ToHex(this byte[] b) => BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
    }
}
