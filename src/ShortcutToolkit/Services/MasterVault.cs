/*
 * Keeps a master password as a salted PBKDF2 hash in master.hash and raises Locked on request.
 * SetPassword writes the file, Verify checks a password against it, and HasPassword tells whether
 * it exists.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ShortcutToolkit.Services
{
    /// <summary>主机列表安全锁：主密码只存加盐哈希（DataDir/master.hash），锁定时触发 Locked。</summary>
    public static class MasterVault
    {
        public static event EventHandler Locked;

        private static string HashPath { get { return Path.Combine(AppPaths.DataDir, "master.hash"); } }

        /// <summary>ServerStorage 加密主机密码所用的密钥。</summary>
        public static byte[] GetActiveKey() { return ServerStorage.GetMachineKey(); }

        public static bool HasPassword { get { return File.Exists(HashPath); } }

        public static void SetPassword(string password)
        {
            var salt = new byte[16];
            RandomNumberGenerator.Create().GetBytes(salt);
            // Stored as hexsalt:hexhash; Hash receives the hex text of the salt, not the raw
            // bytes.
            File.WriteAllText(HashPath, salt.ToHex() + ":" + Hash(password, salt.ToHex()));
        }

        public static bool Verify(string password)
        {
            if (!HasPassword) return false;
            var parts = File.ReadAllText(HashPath).Trim().Split(':');
            // A missing file or a line without exactly one colon fails, and a null password is
            // hashed as empty.
            return parts.Length == 2 && Hash(password ?? "", parts[0]) == parts[1];
        }

        public static void Lock() { Locked?.Invoke(null, EventArgs.Empty); }

        private static string Hash(string password, string salt)
        {
            // 10000 iterations and a 32-byte output; the salt is the UTF-8 bytes of its hex
            // string.
            using (var kdf = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes(salt), 10000))
                return kdf.GetBytes(32).ToHex();
        }
    }
}
