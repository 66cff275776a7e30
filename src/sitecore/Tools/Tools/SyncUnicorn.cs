/*
 * Runs a Unicorn sync from a tool page and streams its progress into the page's HTTP response
 * logger. Execute resolves configurations by calling ResolveConfigurationsFromQueryParameter with
 * two empty arguments. Inside a SecurityDisabler scope, it passes one adapter object to
 * SerializationHelper.SyncConfigurations as both the progress status and the logger. The adapter
 * keeps the last reported percentage and puts it before most messages, so log lines written
 * between progress reports show the latest value. A false result from the sync becomes an
 * InvalidOperationException.
 */
using System;
using System.Diagnostics;
using Kamsar.WebConsole;
using Sitecore.SecurityModel;
using Unicorn;
using Unicorn.ControlPanel;
using Unicorn.Logging;

namespace Uniform.Sitecore.Tools
{
    public class SyncUnicorn : ToolPage
    {
        /// <summary>
        /// Progress is the only state here. Report alone writes it, and the percentage-prefixed
        /// messages read it.
        /// </summary>
        private class PageLoggerAndProgressStatus : IProgressStatus, ILogger
        {
            public HttpResponseLogger HttpResponseLogger { get; }

            public PageLoggerAndProgressStatus(HttpResponseLogger logger)
            {
                // Null is rejected when the object is built, so no later method needs its own
                // check.
                this.HttpResponseLogger = logger ?? throw new ArgumentNullException(nameof(logger));
            }

            public int Progress { get; set; }

            public void Report(int percent)
            {
                Progress = percent;
                // The 0# format pads to at least two digits, so 5 prints as 05 and 100 as 100.
                HttpResponseLogger.Info($"[Unicorn] Progress: {Progress:0#}% | Working..." );
            }

            public void ReportException(Exception exception)
            {
                var exceptionString = exception.ToString();
                HttpResponseLogger.Info($"[Unicorn] Progress: {Progress:0#}% | {exceptionString}");
            }

            public void ReportStatus(string statusMessage, params object[] formatParameters)
            {
                // string.Format is skipped when no arguments are given, so a message with literal
                // braces, such as "{x}", is written as is instead of being parsed as a format
                // string.
                var msg = formatParameters.Length == 0 ? statusMessage : string.Format(statusMessage, formatParameters);
                HttpResponseLogger.Info($"[Unicorn] Progress: {Progress:0#}% | {msg}");
            }

            public void ReportStatus(string statusMessage, MessageType type, params object[] formatParameters)
            {
                var msg = formatParameters.Length == 0 ? statusMessage : string.Format(statusMessage, formatParameters);
                // Maps each message type to the matching logger level; any other type throws
                // instead of being silently dropped.
                switch (type)
                {
                    case MessageType.Error:
                        HttpResponseLogger.Error("[Unicorn]: " + msg);

                        break;
                    case MessageType.Warning:
                        HttpResponseLogger.Warn("[Unicorn]: " + msg);
                        break;
                    case MessageType.Info:
                        HttpResponseLogger.Info("[Unicorn]: " + msg);
                        break;
                    case MessageType.Debug:
                        HttpResponseLogger.Debug("[Unicorn]: " + msg);
                        break;
                    default:
                        throw new NotImplementedException($"{type}");
                }
            }

            public void ReportTransientStatus(string statusMessage, params object[] formatParameters)
            {
                var msg = formatParameters.Length == 0 ? statusMessage : string.Format(statusMessage, formatParameters);
                // Transient status goes out at Info level and without the percentage.
                HttpResponseLogger.Info("[Unicorn]: " + msg);
            }

            public void Info(string message)
            {
                // Blank messages are skipped so the response does not fill with empty prefixed
                // lines.
                if (string.IsNullOrWhiteSpace(message)) return;
                HttpResponseLogger.Info($"[Unicorn] Progress: {Progress:0#}% | {message}");
            }

            public void Debug(string message)
            {
                if (string.IsNullOrWhiteSpace(message)) return;
                HttpResponseLogger.Debug($"[Unicorn] Progress: {Progress:0#}% | {message}");
            }

            public void Warn(string message)
            {
                if (string.IsNullOrWhiteSpace(message)) return;
                HttpResponseLogger.Warn($"[Unicorn] Progress: {Progress:0#}% | {message}");
            }

            public void Error(string message)
            {
                if (string.IsNullOrWhiteSpace(message)) return;
                HttpResponseLogger.Error($"[Unicorn] Progress: {Progress:0#}% | {message}");
            }

            public void Error(Exception exception)
            {
                HttpResponseLogger.Error($"[Unicorn] Progress: {Progress:0#}% | {exception}");
            }

            public void Flush()
            {
                // Passes flush straight through to the response logger.
                HttpResponseLogger.Flush();
            }
        }

        /// <summary>
        /// Static, so one helper instance serves every request to this page.
        /// </summary>
        private static SerializationHelper Helper { get; } = new SerializationHelper();

        protected override string LoggerName { get; } = "SyncUnicorn";

        protected override string OperationName { get; } = "Syncing Unicorn";

        internal override void Execute(HttpResponseLogger logger, Stopwatch timer)
        {
            var configurations = ControlPanelUtility.ResolveConfigurationsFromQueryParameter("", "");

            logger.Info("Starting unicorn sync...", this);
            using (new SecurityDisabler())
            {
                var mergingLogger = new PageLoggerAndProgressStatus(logger);
                // The same adapter fills both roles, so progress reports and log lines share one
                // Progress value and one response stream.
                var success = Helper.SyncConfigurations(configurations, mergingLogger, mergingLogger);
                if (!success)
                {
                    throw new InvalidOperationException("Failed to complete unicorn sync");
                }
            }
        }
    }
}
