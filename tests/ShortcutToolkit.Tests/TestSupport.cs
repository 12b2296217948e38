/*
 * Shared test helpers: reflection access to private fields and methods, a message pump with
 * timeout, locating the repository's stubs folder, per-test temp directories and logs, clearing
 * the app data directory, and loopback TCP ports that are either listening or free. Parallel test
 * runs are disabled for the assembly because PATH, STUB_LOG and the data directory are
 * process-wide.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShortcutToolkit.Tests
{
    /// <summary>Reflection into the forms' private members, message pumping, the stubs folder and loopback ports.</summary>
    internal static class TestSupport
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Reads fields only, not properties, by exact name at any visibility.
        /// </summary>
        public static T Get<T>(object o, string field) { return (T)o.GetType().GetField(field, Any).GetValue(o); }

        public static object Call(object o, string method, params object[] args)
        {
            // Picks the first method with the given name and argument count; overloads with equal
            // counts are not told apart.
            var m = o.GetType().GetMethods(Any).First(x => x.Name == method && x.GetParameters().Length == args.Length);
            return m.Invoke(o, args);
        }

        /// <summary>
        /// DoEvents lets UI messages and callbacks posted to the form run while waiting; a timeout
        /// fails the test through the assertion.
        /// </summary>
        public static void PumpUntil(Func<bool> done, int timeoutMs = 15000)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(sw.ElapsedMilliseconds < timeoutMs, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static string Repo
        {
            get
            {
                var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent;
                return d.FullName;
            }
        }

        /// <summary>Puts stubs/bin first on PATH and points the client stand-ins' log at a new file.</summary>
        public static string UseClientStubs()
        {
            var log = Path.Combine(TempDir(), "clients.log");
            File.WriteAllText(log, "");
            var bin = Path.Combine(Repo, "stubs", "bin");
            var path = Environment.GetEnvironmentVariable("PATH");
            // Prepends only if not already first, so calls from every test do not grow PATH.
            if (!path.StartsWith(bin)) Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            Environment.SetEnvironmentVariable("STUB_LOG", log);
            return log;
        }

        public static string TempDir()
        {
            // A GUID in "N" format gives 32 hex digits and no dashes, so each call gets a new
            // folder.
            var d = Path.Combine(Path.GetTempPath(), "stk_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static void ClearData()
        {
            // Files ending in _aes.key are kept so stored passwords stay decryptable with the same
            // key.
            foreach (var f in Directory.GetFiles(AppPaths.DataDir, "*.*")) if (!f.EndsWith("_aes.key")) File.Delete(f);
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose; the port is released on Stop and returned free.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static TcpListener Listen()
        {
            // Never accepts; clients still connect because the OS completes connections into the
            // listen backlog.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            return l;
        }

        public static int Port(this TcpListener l) { return ((IPEndPoint)l.LocalEndpoint).Port; }
    }
}
