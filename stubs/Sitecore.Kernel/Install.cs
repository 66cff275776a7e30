// Stand-in for Sitecore's package API. A package is one zip file: metadata.xml, an entry
// items/<database><item path> for each item and files/<path under the site root> for each file.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Install.Files;
using Sitecore.Install.Framework;
using Sitecore.Install.Items;
using Sitecore.Install.Metadata;
using Sitecore.Install.Utils;
using Sitecore.Install.Zip;

namespace Sitecore.Install
{
    public class PackageProject
    {
        public PackageMetadata Metadata { get; } = new PackageMetadata();

        public List<PackageSource> Sources { get; } = new List<PackageSource>();
    }

    public abstract class PackageSource
    {
        public string Name { get; set; }

        public List<string> Entries { get; } = new List<string>();
    }

    public static class PackageGenerator
    {
        public static void GeneratePackage(PackageProject project, PackageWriter writer)
        {
            var metadata = typeof(PackageMetadata).GetProperties().Select(x => new XElement(x.Name, x.GetValue(project.Metadata)));
            writer.Write("metadata.xml", Encoding.UTF8.GetBytes(new XElement("metadata", metadata).ToString()));
            foreach (var item in project.Sources.OfType<ExplicitItemSource>().SelectMany(x => x.Entries).Select(ItemReference.Parse))
            {
                var element = new XElement("item",
                    new XAttribute("database", item.Database.Name),
                    new XAttribute("id", item.ID),
                    new XAttribute("name", item.Name),
                    new XAttribute("template", item.TemplateID),
                    item.Parent == null ? null : new XAttribute("parent", item.Parent.ID),
                    item.Fields.Select(x => new XElement("field", new XAttribute("name", x.Key), x.Value)));
                writer.Write("items/" + item.Database.Name + item.Paths.FullPath, Encoding.UTF8.GetBytes(element.ToString()));
            }

            foreach (var file in project.Sources.OfType<ExplicitFileSource>().SelectMany(x => x.Entries))
            {
                writer.Write("files/" + Path.GetFullPath(file).Substring(Config.SiteRoot.Length), File.ReadAllBytes(file));
            }
        }
    }

    public class Installer
    {
        public static SimpleProcessingContext CreateInstallationContext() => new SimpleProcessingContext();

        public void InstallPackage(string path, SimpleProcessingContext context)
        {
            var overwriteItems = context.GetAspect<DefaultItemInstallerEvents>()?.Options.InstallMode == InstallMode.Overwrite;
            var overwriteFiles = context.GetAspect<DefaultFileInstallerEvents>()?.Overwrite == true;
            using (var zip = new ZipArchive(File.OpenRead(path)))
            {
                foreach (var entry in zip.Entries)
                {
                    if (entry.FullName.StartsWith("items/"))
                    {
                        var element = XElement.Load(entry.Open());
                        var database = Factory.GetDatabase((string)element.Attribute("database"));
                        if (overwriteItems || database.GetItem((string)element.Attribute("id")) == null)
                        {
                            var parent = element.Attribute("parent") is XAttribute attribute ? database.GetItem(new ID(attribute.Value)) : null;
                            database.Load(element, parent);
                        }
                    }
                    else if (entry.FullName.StartsWith("files/"))
                    {
                        var target = Config.MapPath(entry.FullName.Substring("files/".Length));
                        if (overwriteFiles || !File.Exists(target))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            using (var source = entry.Open())
                            using (var file = File.Create(target))
                            {
                                source.CopyTo(file);
                            }
                        }
                    }
                }
            }
        }
    }
}

namespace Sitecore.Install.Metadata
{
    public class PackageMetadata
    {
        public string PackageName { get; set; }

        public string Author { get; set; }

        public string License { get; set; }

        public string Publisher { get; set; }

        public string Version { get; set; }

        public string Readme { get; set; }
    }
}

namespace Sitecore.Install.Items
{
    public class ExplicitItemSource : PackageSource
    {
    }

    // Refers to an item as "<database>:<item ID>".
    public class ItemReference
    {
        private readonly Item item;

        public ItemReference(Item item) => this.item = item;

        public override string ToString() => item.Database.Name + ":" + item.ID;

        internal static Item Parse(string reference)
        {
            var parts = reference.Split(':');
            return Factory.GetDatabase(parts[0]).GetItem(new ID(parts[1]));
        }
    }

    public class DefaultItemInstallerEvents
    {
        public DefaultItemInstallerEvents(BehaviourOptions options) => Options = options;

        internal BehaviourOptions Options { get; }
    }
}

namespace Sitecore.Install.Files
{
    public class ExplicitFileSource : PackageSource
    {
    }

    public class DefaultFileInstallerEvents
    {
        public DefaultFileInstallerEvents(bool overwrite) => Overwrite = overwrite;

        internal bool Overwrite { get; }
    }
}

namespace Sitecore.Install.Zip
{
    public class PackageWriter : IDisposable
    {
        private readonly ZipArchive zip;

        public PackageWriter(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
        }

        public void Initialize(SimpleProcessingContext context) { }

        internal void Write(string name, byte[] data)
        {
            using (var stream = zip.CreateEntry(name).Open())
            {
                stream.Write(data, 0, data.Length);
            }
        }

        public void Dispose() => zip.Dispose();
    }
}

namespace Sitecore.Install.Framework
{
    public class SimpleProcessingContext
    {
        private readonly List<object> aspects = new List<object>();

        public void AddAspect(object aspect) => aspects.Add(aspect);

        internal T GetAspect<T>() => aspects.OfType<T>().FirstOrDefault();
    }
}

namespace Sitecore.Install.Utils
{
    public enum InstallMode
    {
        /// <summary>
        /// Only Overwrite is defined here, while Sitecore's InstallMode also offers Merge, Skip and
        /// SideBySide.
        /// </summary>
        Overwrite,
    }

    public enum MergeMode
    {
        /// <summary>
        /// Only Undefined is defined here, while Sitecore's MergeMode also offers Clear, Append and
        /// Merge.
        /// </summary>
        Undefined,
    }

    public class BehaviourOptions
    {
        /// <summary>
        /// The merge mode is dropped here, unlike Sitecore's BehaviourOptions, which keeps it for
        /// merge installs.
        /// </summary>
        public BehaviourOptions(InstallMode installMode, MergeMode mergeMode) => InstallMode = installMode;

        internal InstallMode InstallMode { get; }
    }
}
