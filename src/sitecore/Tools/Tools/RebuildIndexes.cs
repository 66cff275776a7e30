/*
 * Tool page that rebuilds the named content search indexes one after another, polling each rebuild
 * job until it finishes or a time budget runs out. Execute reads the required timeout (seconds)
 * and indexes query parameters, raises the script timeout, logs the plan and hands each index to
 * RebuildIndex. The Stopwatch is shared: RebuildIndex starts it and stops it around each job, and
 * Stop does not reset it, so elapsed time adds up across indexes and the timeout caps the whole
 * run rather than each index. A job still unfinished when the budget runs out raises
 * TimeoutException, which skips the remaining indexes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Sitecore.Configuration;
using Sitecore.ContentSearch;
using Sitecore.ContentSearch.Maintenance;
using Sitecore.Data;
using Sitecore.Publishing;

namespace Uniform.Sitecore.Tools
{
    public class RebuildIndexes : ToolPage
    {
        protected override string LoggerName { get; } = "RebuildIndexes";

        protected override string OperationName { get; } = "Rebuilding indexes";

        private const int PollingIntervalSec = 10;

        internal override void Execute(HttpResponseLogger httpResponseLogger, Stopwatch timer)
        {
            var timeoutString = this.Request.QueryString["timeout"];

            if (string.IsNullOrWhiteSpace(timeoutString))
                throw new ArgumentException("The \"timeout\" query string parameter is absent");

            // A non-numeric value throws FormatException here, before any index work starts.
            var timeout = int.Parse(timeoutString);

            // Gives ASP.NET 60 seconds more than the polling budget, so the request is not ended
            // before the loop can raise its own timeout; for example, timeout=600 gives a
            // ScriptTimeout of 660.
            this.Server.ScriptTimeout = timeout + 60;

            var masterDatabase = Factory.GetDatabase("master");
            var languages = masterDatabase.Languages;
            var databases = PublishManager.GetPublishingTargets(masterDatabase)
                .Select(x => x["Target database"])
                .Select(Factory.GetDatabase)
                .ToArray();

            var indexesParamName = "indexes";
            var indexes = Request.QueryString[indexesParamName] ?? string.Empty;
            // Accepts comma, semicolon or pipe and drops empty entries, so "a,,b|" yields two
            // names; an absent parameter becomes an empty string and is rejected just below.
            var indexNames = indexes.Split(",;|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            if (indexNames.Length == 0)
                throw new ArgumentNullException(indexesParamName, $"The {indexesParamName} param is missing or empty" +
                    ", it needs to be comma-, semicolon- or pipe-separated list of index names");

            httpResponseLogger.Info($"Starting rebuilding indexes... Waiting time: {timeout}s, Indexes: {string.Join(", ", indexNames)}");
            httpResponseLogger.Info($"Polling interval is {PollingIntervalSec}s");

            timer.Start();

            foreach (var indexName in indexNames)
            {
                RebuildIndex(httpResponseLogger, indexName, timer, timeout);
            }
        }

        private void RebuildIndex(HttpResponseLogger httpResponseLogger, string indexName, Stopwatch timer, int timeoutSeconds)
        {
            // No-op while the clock is already running; for later indexes it resumes the clock
            // paused after the previous job.
            timer.Start();
            var job = IndexCustodian.FullRebuild(ContentSearchManager.GetIndex(indexName), incremental: true);
            try
            {
                // State is checked at most once per polling interval, so completion can be noticed
                // up to 10 s late and the budget can be overshot by up to one interval before the
                // loop ends.
                while (timer.Elapsed.TotalSeconds < timeoutSeconds && job.Status.State != global::Sitecore.Jobs.JobState.Finished)
                {
                    var status = job.Status;

                    var msg = "";
                    // Counts are added only when positive, so early polls show just the elapsed
                    // time and any job messages.
                    if (status.Processed > 0L)
                    {
                        msg += string.Format("Processed: {0}, ", status.Processed);
                    }

                    if (status.Total > 0L)
                    {
                        msg += string.Format("Total: {0}, ", status.Total);
                    }

                    msg = string.Format("Rebuild is in progress. {0}Total Elapsed: {1}", msg, timer.Elapsed);

                    foreach (var statusMessage in status.Messages)
                    {
                        msg += "\r\n> " + statusMessage;
                    }

                    httpResponseLogger.Info(msg);
                    Thread.Sleep(PollingIntervalSec * 1000);
                }
            }
            finally
            {
                // Pauses the shared clock even if logging throws, so time between indexes is not
                // charged to the budget.
                timer.Stop();
            }

            // The loop may have ended on the budget rather than on completion, so the state is
            // checked again here.
            if (job.Status.State != global::Sitecore.Jobs.JobState.Finished)
                throw new TimeoutException(string.Format("The {0}s timeout has been exceeded, but publish job {1} is not done yet.", timeoutSeconds, job.Name));

            httpResponseLogger.Info(string.Format("Rebuilding '{0}' index has been completed. Elapsed: {1}", indexName, timer.Elapsed));
        }
    }
    
}
