// Stand-in for Unicorn and Kamsar.WebConsole: the configurations are the <configuration name="..."/>
// elements of the site's App_Config/**/*Unicorn*.config files, and a sync reports each of them.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Kamsar.WebConsole;
using Unicorn.Logging;

namespace Kamsar.WebConsole
{
    public enum MessageType
    {
        Error,
        Warning,
        Info,
        Debug,
    }

    public interface IProgressStatus
    {
        void Report(int percent);

        void ReportStatus(string statusMessage, MessageType type, params object[] formatParameters);
    }
}

namespace Unicorn.Logging
{
    public interface ILogger
    {
        void Info(string message);

        void Debug(string message);

        void Warn(string message);

        void Error(string message);

        void Error(Exception exception);

        void Flush();
    }
}

namespace Unicorn
{
    public class Configuration
    {
        internal Configuration(string name) => Name = name;

        internal string Name { get; }
    }

    public class SerializationHelper
    {
        /// <summary>
        /// Only reports each configuration name and always returns true, unlike Unicorn, which
        /// writes the serialized items into the database during a sync.
        /// </summary>
        public bool SyncConfigurations(Configuration[] configurations, IProgressStatus progress, ILogger logger)
        {
            for (var i = 0; i < configurations.Length; i++)
            {
                progress.ReportStatus("Syncing configuration " + configurations[i].Name, MessageType.Info);
                logger.Info("Synced configuration " + configurations[i].Name);
                progress.Report((i + 1) * 100 / configurations.Length);
            }

            return true;
        }
    }
}

namespace Unicorn.ControlPanel
{
    public static class ControlPanelUtility
    {
        // include and exclude are comma-separated configuration names; an empty include means all of them.
        public static Configuration[] ResolveConfigurationsFromQueryParameter(string include, string exclude)
        {
            var included = include.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var excluded = exclude.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            return Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory + "App_Config", "*Unicorn*.config", SearchOption.AllDirectories)
                .SelectMany(x => XDocument.Load(x).Descendants("configuration"))
                .Select(x => (string)x.Attribute("name"))
                .Where(x => x != null && (included.Length == 0 || included.Contains(x)) && !excluded.Contains(x))
                .Select(x => new Configuration(x))
                .ToArray();
        }
    }
}
