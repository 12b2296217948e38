/*
 * Connection record for one host, serialized with Newtonsoft.Json; CloudSync sends and receives
 * lists of it. A null Port means the protocol's default, and Clone makes a deep copy through a
 * JSON round-trip.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ShortcutToolkit.Models
{
    public class ServerEntry
    {
        /// <summary>
        /// For a deserialized entry, the stored Id replaces this initial tick-based value.
        /// </summary>
        public string Id { get; set; } = "srv_" + DateTime.Now.Ticks;
        public string Host { get; set; }
        public string Host2 { get; set; }
        public int? Port { get; set; }
        /// <summary>rdp / ssh / sftp / ftp</summary>
        public string Proto { get; set; } = "rdp";
        public string User { get; set; }
        public string Password { get; set; }
        /// <summary>"defaultLine": "netcom" 时连接 Host2。</summary>
        public Dictionary<string, object> Extra { get; set; } = new Dictionary<string, object>();
        public string UpdatedAt { get; set; }

        /// <summary>端口文本，未填时为协议默认端口。</summary>
        [JsonIgnore]
        public string PortStr { get { return (Port ?? DefaultPort(Proto)).ToString(); } }

        public static int DefaultPort(string proto)
        {
            switch (proto)
            {
                case "ssh": case "sftp": return 22;
                case "ftp": return 21;
                // Any other value, including null and "rdp", maps to 3389.
                default: return 3389;
            }
        }

        public ServerEntry Clone() { return JsonConvert.DeserializeObject<ServerEntry>(JsonConvert.SerializeObject(this)); }
    }
}
