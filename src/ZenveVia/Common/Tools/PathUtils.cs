/*
 * Builds file system paths for the application. Getters return the entry assembly's location, and
 * string extensions join a relative path onto a base directory. The bases are the parent of the
 * directory holding this assembly, that directory itself, a product-named folder under the common
 * application data folder, and the log directory from Logger. Each extension logs the inputs and
 * rethrows when the join fails.
 */
using System;
using System.IO;
using System.Reflection;
using ZenveVia.Common.Tools.Logging;
using Serilog;

namespace ZenveVia.Common.Tools
{
    public static class PathUtils
    {
        /// <summary>
        /// Captured once, at type initialization; ToAppPath and ToAppVersionPath both derive their
        /// base from it.
        /// </summary>
        private static readonly string ToolsAssemblyPath = Assembly.GetAssembly(typeof(PathUtils)).Location;

        /// <summary>
        /// Read on every access, so the product name is resolved when a path is built, not at
        /// startup.
        /// </summary>
        private static string MainProductName => ProductNameProvider.Instanse.MainName;

        public static string GetApplicationFullPath()
            => Assembly.GetEntryAssembly().Location;

        public static string GetApplicationDirectory()
            => Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

        public static string GetApplicationFileName()
            => Path.GetFileName(Assembly.GetEntryAssembly().Location);

        /// <summary>
        /// Unlike the other getters, this one uses ?. so a missing entry assembly passes null into
        /// Path instead of throwing NullReferenceException here.
        /// </summary>
        public static string GetApplicationFileNameWithoutExtension()
            => Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly()?.Location);


        public static string ToAppPath(this string self)
        {
            try
            {
                // Goes up two levels: with this assembly at C:\App\1.0\Tools.dll, "cfg.json"
                // becomes C:\App\cfg.json.
                return Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(ToolsAssemblyPath)), self);
            }
            catch (Exception e)
            {
                Log.Error(e, "Can't build AppPath for appPath: " + ToolsAssemblyPath + " and self: " + self);
                throw;
            }
        }

        public static string ToAppVersionPath(this string self)
        {
            try
            {
                // Goes up one level: with this assembly at C:\App\1.0\Tools.dll, "x" becomes
                // C:\App\1.0\x.
                return Path.Combine(Path.GetDirectoryName( ToolsAssemblyPath),  self);
            }
            catch (Exception e)
            {
                Log.Error(e, "Can't build AppVersionPath for appPath: " + ToolsAssemblyPath + " and self: " + self);
                throw;
            }
        }


        public static string ToProgramDataPath(this string self)
        {
            try
            {
                // Backslashes are trimmed from both ends because a rooted last argument makes
                // Path.Combine discard the earlier parts; "\data\" becomes "data".
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    MainProductName, self.Trim('\\'));
            }
            catch (Exception e)
            {
                Log.Error(e, "Can't build ProgramDataPath for appPath: " + ToolsAssemblyPath + " and self: " + self);
                throw;
            }
        }

        public static string ToLogsPath(this string self)
        {
            try
            {
                // Uses the same backslash trimming as ToProgramDataPath, for the same reason.
                return Path.Combine(Logger.GetLogDirectory(null), self.Trim('\\'));
            }
            catch (Exception e)
            {
                Log.Error(e, "Can't build ProgramDataPath for appPath: " + ToolsAssemblyPath + " and self: " + self);
                throw;
            }
        }
    }
}
