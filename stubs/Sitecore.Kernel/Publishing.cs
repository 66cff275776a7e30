// Stand-in for Sitecore's publishing, content search and jobs: a publish copies the items of one
// database into another, and an index rebuild walks the items of the index's database in a job.
using System;
using System.Linq;
using System.Threading;
using Sitecore.Configuration;
using Sitecore.ContentSearch;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Sitecore.Jobs;

namespace Sitecore.Publishing
{
    public enum PublishMode
    {
        Full,
    }

    public class PublishOptions
    {
        /// <summary>
        /// Mode, language and publish date are dropped in this stub, unlike Sitecore, which
        /// publishes by them.
        /// </summary>
        public PublishOptions(Database source, Database target, PublishMode mode, Language language, DateTime publishDate)
        {
            Source = source;
            Target = target;
        }

        internal Database Source { get; }

        internal Database Target { get; }

        /// <summary>
        /// These flags are stored but not read by this stub's Publish, while Sitecore uses them to
        /// choose what is published.
        /// </summary>
        public bool CompareRevisions { get; set; }

        public bool PublishRelatedItems { get; set; }

        public bool Deep { get; set; }
    }

    public class PublishStatus
    {
        public long Processed { get; internal set; }

        public bool IsDone { get; internal set; }

        public bool Failed { get; internal set; }
    }

    public class Handle
    {
        internal PublishStatus Status { get; } = new PublishStatus();
    }

    public static class PublishManager
    {
        // Publishes at once: every source item, parents before children, is created or updated in the target.
        public static Handle Publish(PublishOptions options)
        {
            var handle = new Handle();
            foreach (var item in options.Source.All())
            {
                var parent = item.Parent == null ? null : options.Target.GetItem(item.Parent.ID);
                options.Target.Put(item.ID, item.Name, item.TemplateID, parent, item.Fields);
                handle.Status.Processed++;
            }

            handle.Status.IsDone = true;
            return handle;
        }

        public static PublishStatus GetStatus(Handle handle) => handle.Status;

        public static Item[] GetPublishingTargets(Database database) =>
            database.GetItem("/sitecore/system/Publishing targets")?.Children.ToArray() ?? new Item[0];
    }
}

namespace Sitecore.ContentSearch
{
    public class SearchIndex
    {
        internal SearchIndex(string name, Database database)
        {
            Name = name;
            Database = database;
        }

        internal string Name { get; }

        internal Database Database { get; }
    }

    public static class ContentSearchManager
    {
        public static SearchIndex GetIndex(string name)
        {
            var index = Config.Root.Element("indexes")?.Elements("index").FirstOrDefault(x => (string)x.Attribute("id") == name)
                ?? throw new ArgumentException("Could not find index: " + name);
            return new SearchIndex(name, Factory.GetDatabase((string)index.Attribute("database")));
        }
    }
}

namespace Sitecore.ContentSearch.Maintenance
{
    public static class IndexCustodian
    {
        /// <summary>
        /// Counts the items without indexing any, and the incremental argument is unused, unlike
        /// Sitecore, where a rebuild writes the items into the index.
        /// </summary>
        public static Job FullRebuild(SearchIndex index, bool incremental)
        {
            var job = new Job("Index_Update_IndexName=" + index.Name);
            new Thread(() =>
            {
                job.Status.State = JobState.Running;
                var items = index.Database.All();
                job.Status.Total = items.Length;
                foreach (var item in items)
                {
                    job.Status.Processed++;
                }

                job.Status.State = JobState.Finished;
            }) { IsBackground = true }.Start();
            return job;
        }
    }
}

namespace Sitecore.Jobs
{
    public enum JobState
    {
        Queued,
        Running,
        Finished,
    }

    public class JobStatus
    {
        public JobState State { get; internal set; }

        public long Processed { get; internal set; }

        public long Total { get; internal set; }

        public string[] Messages { get; } = new string[0];
    }

    public class Job
    {
        internal Job(string name) => Name = name;

        public string Name { get; }

        public JobStatus Status { get; } = new JobStatus();
    }
}
