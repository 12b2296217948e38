/*
 * Client for a JSON-over-HTTP account service. CloudConfig keeps the server address and the last
 * email in a settings file. CloudAuth sends every request through Call, which adds the bearer
 * token that Login stored and turns each outcome into an (ok, message, body) triple. Logout clears
 * the token whether or not its request succeeds. CloudSync reuses Call for the host list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ShortcutToolkit.Services
{
    /// <summary>云端设置：服务器地址与上次登录的邮箱（DataDir/cloud.json）。地址为空时云端功能不可用。</summary>
    public class CloudConfig
    {
        public string ServerUrl = "";
        public string Email = "";

        public static CloudConfig Load() { return SettingsService.LoadJson<CloudConfig>("cloud.json"); }

        public void Save() { SettingsService.SaveJson("cloud.json", this); }
    }

    public class AuditLogItem
    {
        /// <summary>
        /// The lowercase snake_case field names match the service's JSON keys, so ToObject fills
        /// them by name.
        /// </summary>
        public string action, result, device_name, os_info, fail_reason, created_at, ip_address;
    }

    public class AuditLogPage
    {
        public List<AuditLogItem> items;
    }

    /// <summary>云端账号：登录、退出、登录历史；所有请求为 JSON over HTTP，错误以 (false, 信息) 返回。</summary>
    public class CloudAuth
    {
        /// <summary>
        /// Kept in memory only; it is null before a successful login and after Logout.
        /// </summary>
        private string _token;

        public CloudConfig Config { get; private set; }

        public CloudAuth() { Config = CloudConfig.Load(); }

        public (bool ok, string msg) Login(string email, string password)
        {
            var (ok, msg, res) = Call("POST", "/api/login", new
            {
                email, password, device_name = Environment.MachineName, os_info = Environment.OSVersion.ToString()
            });
            if (!ok) return (false, msg);
            _token = (string)res["token"];
            Config.Email = email;
            // An error while saving the email is ignored, so the login still reports success.
            try { Config.Save(); } catch { }
            return (true, "");
        }

        public void Logout()
        {
            // The logout reply is not inspected; the local token is dropped either way.
            if (_token != null) Call("POST", "/api/logout", new { });
            _token = null;
        }

        public (bool ok, string msg, AuditLogPage res) GetAuditLog(int page, int size)
        {
            var (ok, msg, res) = Call("GET", string.Format("/api/audit?page={0}&size={1}", page, size), null);
            // The body is converted only on success; a failed call returns a null page along with
            // the message.
            return (ok, msg, ok ? res.ToObject<AuditLogPage>() : null);
        }

        internal (bool ok, string msg, JObject res) Call(string method, string path, object body)
        {
            // Without a server address, no request is made.
            if (Net35.IsWhite(Config.ServerUrl)) return (false, "未设置云端服务器地址（DataDir/cloud.json 的 ServerUrl）", null);
            try
            {
                // TrimEnd keeps a base address that ends in '/' from producing a doubled slash
                // before the path.
                var req = (HttpWebRequest)WebRequest.Create(Config.ServerUrl.TrimEnd('/') + path);
                req.Method = method;
                // The 10 000 ms timeout applies to getting the request stream and the response.
                req.Timeout = 10000;
                if (_token != null) req.Headers["Authorization"] = "Bearer " + _token;
                // GET passes a null body, so no request stream is opened and no content type is
                // set.
                if (body != null)
                {
                    var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                    req.ContentType = "application/json; charset=utf-8";
                    using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                }
                using (var resp = (HttpWebResponse)req.GetResponse())
                    return Parse(resp);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                using (var resp = (HttpWebResponse)ex.Response) return Parse(resp);
            }
            catch (Exception ex) { return (false, "云端请求失败：" + ex.Message, null); }
        }

        private static (bool ok, string msg, JObject res) Parse(HttpWebResponse resp)
        {
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                var text = r.ReadToEnd();
                JObject o;
                // A body that is not a JSON object, such as an HTML error page, reports invalid
                // data along with the HTTP status number.
                try { o = JObject.Parse(text); }
                catch { return (false, string.Format("云端返回无效数据（HTTP {0}）", (int)resp.StatusCode), null); }
                // Success needs "ok": true. A missing or null ok counts as failure, with the
                // service's msg or a generic text as the message.
                bool ok = o.Value<bool?>("ok") ?? false;
                return (ok, ok ? "" : (o.Value<string>("msg") ?? "云端请求失败"), o);
            }
        }
    }
}
