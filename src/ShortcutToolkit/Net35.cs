/*
 * Small shared helpers: string and path functions in a form older framework versions accept, the
 * app's data folder, the window title builder and the colour palette. DataDir is rebuilt on every
 * access and the folder is created if missing, so callers can write under it directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace ShortcutToolkit
{
    /// <summary>早期 .NET 3.5 兼容写法的小工具集合。</summary>
    public static class Net35
    {
        /// <summary>
        /// A text made only of whitespace counts as blank, so "   " fails host validation.
        /// </summary>
        public static bool IsWhite(string s) { return s == null || s.Trim().Length == 0; }

        public static string Join<T>(string separator, IEnumerable<T> items)
        {
            // Items are converted to strings first because string.Join on older frameworks takes
            // only a string array. Null items become empty strings.
            return string.Join(separator, items.Select(x => Convert.ToString(x)).ToArray());
        }

        /// <summary>
        /// Null parts act as empty, so Combine(null, "x") returns "x".
        /// </summary>
        public static string Combine(string a, string b) { return Path.Combine(a ?? "", b ?? ""); }

        /// <summary>
        /// Returns an array from GetFileSystemEntries, so all entries are read before the caller
        /// iterates them.
        /// </summary>
        public static IEnumerable<string> EnumerateFileSystemEntries(string dir) { return Directory.GetFileSystemEntries(dir); }

        public static Font UIFont(float size, FontStyle style) { return new Font("Microsoft YaHei UI", size, style); }
    }

    public static class AppPaths
    {
        /// <summary>exe 旁的 Data 目录，首次使用时创建。</summary>
        public static string DataDir
        {
            get
            {
                var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string ServersPath { get { return Path.Combine(DataDir, "servers.json"); } }
    }

    public static class AppTitle
    {
        public const string Product = "快捷工具箱 ShortcutToolkit";
        /// <summary>
        /// Gives the first three parts of the assembly version, for example 1.2.3 from 1.2.3.4.
        /// </summary>
        public static string Version { get { return typeof(AppTitle).Assembly.GetName().Version.ToString(3); } }
        /// <summary>
        /// For a tool named T at version 1.2.3, the result is "T - " plus the product name plus "
        /// v1.2.3".
        /// </summary>
        public static string Header(string tool) { return string.Format("{0} - {1} v{2}", tool, Product, Version); }
    }

    public static class UiTheme
    {
        public static readonly Color Page = Color.FromArgb(245, 246, 250);
        public static readonly Color Surface = Color.White;
        public static readonly Color SurfaceAlt = Color.FromArgb(254, 243, 199);
        public static readonly Color PanelBg = Color.FromArgb(229, 231, 235);
        public static readonly Color Accent = Color.FromArgb(37, 99, 235);
        public static readonly Color MutedText = Color.FromArgb(107, 114, 128);
    }
}
