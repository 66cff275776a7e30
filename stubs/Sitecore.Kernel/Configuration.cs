// Stand-in for the Sitecore CMS host: its configuration, log, sites, security and languages,
// read from the stand-in website's App_Config/Sitecore.config.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Sitecore.Data;
using Sitecore.Sites;

namespace Sitecore.Configuration
{
    internal static class Config
    {
        public static string SiteRoot => AppDomain.CurrentDomain.BaseDirectory;

        public static XElement Root { get; } = XElement.Load(MapPath("/App_Config/Sitecore.config"));

        public static string MapPath(string path) => Path.Combine(SiteRoot, path.TrimStart('/', '\\'));
    }

    public static class Settings
    {
        public static string PackagePath => Config.MapPath(GetSetting("PackagePath", "/App_Data/packages"));

        public static string GetSetting(string name, string defaultValue) =>
            Config.Root.Element("settings")?.Elements("setting").FirstOrDefault(x => (string)x.Attribute("name") == name)?.Attribute("value")?.Value ?? defaultValue;
    }

    public static class Factory
    {
        private static readonly Database[] Databases = Config.Root.Element("databases").Elements("database").Select(x => new Database(x)).ToArray();

        public static Database GetDatabase(string name) =>
            Databases.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException("Could not find database: " + name);

        public static Database[] GetDatabases() => Databases;

        public static SiteContext GetSite(string name) =>
            Config.Root.Element("sites")?.Elements("site").Any(x => (string)x.Attribute("name") == name) == true ? new SiteContext() : null;
    }
}

namespace Sitecore
{
    public static class MainUtil
    {
        public static string MakeFilePath(string folder, string file) => folder.TrimEnd('/', '\\') + "/" + file.TrimStart('/', '\\');
    }
}

namespace Sitecore.Diagnostics
{
    public static class Log
    {
        private static readonly object Lock = new object();

        public static void Info(string message, object owner) => Write("INFO", message);

        public static void Warn(string message, object owner) => Write("WARN", message);

        public static void Debug(string message, object owner) => Write("DEBUG", message);

        public static void Error(string message, object owner) => Write("ERROR", message);

        public static void Error(string message, Exception exception, object owner) => Write("ERROR", message + Environment.NewLine + exception);

        private static void Write(string level, string message)
        {
            var path = Configuration.Config.MapPath("/App_Data/logs/log.txt");
            lock (Lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}{Environment.NewLine}");
            }
        }
    }
}

namespace Sitecore.Sites
{
    public class SiteContext
    {
    }

    public class SiteContextSwitcher : IDisposable
    {
        /// <summary>
        /// Does nothing in this stub, unlike Sitecore, where the switcher makes the given site the
        /// context site until it is disposed.
        /// </summary>
        public SiteContextSwitcher(SiteContext site) { }

        public void Dispose() { }
    }
}

namespace Sitecore.SecurityModel
{
    public class SecurityDisabler : IDisposable
    {
        /// <summary>
        /// Creating and disposing change nothing here, unlike Sitecore, where security checks are
        /// off until this object is disposed.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Sitecore.Globalization
{
    // Items have no versions by language here, so a language is only a token.
    public class Language
    {
        public static Language Parse(string name) => new Language();
    }
}
