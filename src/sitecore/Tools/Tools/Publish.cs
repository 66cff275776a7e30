/*
 * Runs a full, deep Sitecore publish from a source to a target database for one language, then
 * waits for it. The publish job is started through PublishManager and polled each second for up to
 * 300 seconds, logging progress. It throws if the job failed or is still unfinished when the wait
 * ends.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Web;
using Sitecore.Configuration;
using Sitecore.Publishing;

namespace Uniform.Sitecore.Tools
{
    public class Publish : ToolPage
    {
        protected override string LoggerName { get; } = "Publish";

        protected override string OperationName { get; } = "Publish";

        internal override void Execute(HttpResponseLogger logger, Stopwatch timer)
        {
            var mode = GetParam("mode")?.ToLower();
            var smart = GetParam("smart");
            var sourceName = GetParam("source");
            var targetName = GetParam("target");
            var languageName = GetParam("language");
            logger.Info("Starting publish...", this);

            // Only "full" is accepted; a missing mode is null here and is rejected too.
            if (mode != "full")
            {
                throw new NotSupportedException("mode is not supported: " + mode);
            }

            var source = Factory.GetDatabase(sourceName);
            var target = Factory.GetDatabase(targetName);
            var language = global::Sitecore.Globalization.Language.Parse(languageName);
            // bool.Parse accepts "true" or "false" in any case; any other "smart" value throws
            // FormatException. Related items and the full subtree are published.
            var publishingOptions = new PublishOptions(source, target, PublishMode.Full, language, DateTime.Now)
            {
                CompareRevisions = bool.Parse(smart),
                PublishRelatedItems = true,
                Deep = true,
            };

            var publishingHandle = PublishManager.Publish(publishingOptions);
            var publishingStatus = PublishManager.GetStatus(publishingHandle);

            // 300000 ms at 1000 ms per step allows at most 300 polls.
            var timeout = 300000;
            var sleepStep = 1000;
            // The loop ends when the status is null, the job is done, or the budget reaches zero.
            while (publishingStatus != null && !publishingStatus.IsDone && timeout > 0)
            {
                logger.Info("Processed: " + publishingStatus.Processed);
                timeout -= sleepStep;
                Thread.Sleep(sleepStep);
                publishingStatus = PublishManager.GetStatus(publishingHandle);
            }

            // Failure is checked before completion, so a failed job reports interruption rather
            // than a timeout.
            if (publishingStatus.Failed)
            {
                throw new InvalidOperationException("Publish has been interrupted");
            }

            if (!publishingStatus.IsDone)
            {
                throw new TimeoutException("The 300s timeout has been exceeded, but publish is not done yet.");
            }
        }
    }
}
