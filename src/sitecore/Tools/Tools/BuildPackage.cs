/*
 * Builds a Sitecore installation package file from query parameters. Package metadata comes from
 * single parameters, while the "items" and "files" lists become item and file sources. Both
 * sources are added to one project and written to a file under the package folder. Execute runs
 * with security disabled and the core database as the context database, and it refuses any file
 * name that resolves outside the package folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Web;
using Sitecore;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Install;
using Sitecore.Install.Files;
using Sitecore.Install.Items;
using Sitecore.Install.Metadata;
using Sitecore.Install.Zip;
using Sitecore.SecurityModel;

namespace Uniform.Sitecore.Tools
{
    public class BuildPackage : ToolPage
    {
        protected override string LoggerName { get; } = "BuildPackage";

        protected override string OperationName { get; } = "Building package";

        internal override void Execute(HttpResponseLogger logger, Stopwatch timer)
        {
            var packageFileName = GetParam("packageFileName");
            logger.Info("Starting building package...", this);

            using (new SecurityDisabler())
            using (new DatabaseSwitcher(Factory.GetDatabase("core")))
            {
                var packagePath = MainUtil.MakeFilePath(Settings.PackagePath, packageFileName);
                // Both sides are made full paths so ".." segments resolve, and a separator is
                // appended so a sibling folder such as "packages2" does not pass a prefix check
                // against "packages". For example, "../x.zip" resolves outside the folder and
                // throws.
                if (!Path.GetFullPath(packagePath).StartsWith(Path.GetFullPath(Settings.PackagePath).TrimEnd('/', '\\') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    throw new SecurityException("Attempt to write package outside of package folder");
                }

                using (var writer = new PackageWriter(packagePath))
                {
                    var project = GetProject();
                    var itemSource = GetItems();
                    var fileSource = GetFiles();

                    project.Sources.Add(itemSource);
                    project.Sources.Add(fileSource);

                    // The writer needs an installation context before GeneratePackage writes the
                    // project's sources into it.
                    writer.Initialize(Installer.CreateInstallationContext());
                    global::Sitecore.Install.PackageGenerator.GeneratePackage(project, writer);
                }

                logger.Info(string.Format("Building package has been completed. File: {0}, Elapsed: {1}", packagePath, timer.Elapsed), this);
            }
        }

        private PackageProject GetProject()
        {
            var project = new PackageProject();
            project.Metadata.PackageName = this.GetParam("packageName");
            project.Metadata.Author      = this.GetParam("author");
            project.Metadata.License     = this.GetParam("license");
            project.Metadata.Publisher   = this.GetParam("publisher");
            project.Metadata.Version     = this.GetParam("version");
            project.Metadata.Readme      = this.GetParam("readme");
            return project;
        }

        private ExplicitFileSource GetFiles()
        {
            var fileSource = new ExplicitFileSource
            {
                Name = "Files"
            };

            // Entries may be separated by comma, semicolon or pipe; a missing parameter yields an
            // empty file source.
            var cleanData = (Request.QueryString["files"] ?? "").Split(",;|".ToCharArray(),
                StringSplitOptions.RemoveEmptyEntries);
            foreach (var x in cleanData)
            {
                if (string.IsNullOrWhiteSpace(x)) continue;

                // Leading slashes collapse to one so the entry maps from the site root.
                var cleanPath = "/" + x.TrimStart('/');
                var fileName = cleanPath.Substring(cleanPath.LastIndexOf('/') + 1);
                var filter = "*";
                var searchOption = SearchOption.AllDirectories;
                if (fileName.Contains("*"))
                {
                    filter = fileName;
                    cleanPath = cleanPath.Substring(0, cleanPath.Length - fileName.Length);
                    searchOption = SearchOption.TopDirectoryOnly;
                }

                var path = Server.MapPath(cleanPath);
                if (Directory.Exists(path))
                {
                    foreach (var file in Directory.GetFiles(path, filter, searchOption))
                    {
                        fileSource.Entries.Add(file);
                    }
                }
                else if (File.Exists(path))
                {
                    fileSource.Entries.Add(path);
                }
                else
                {
                    // One unknown path aborts the whole build.
                    throw new InvalidOperationException("The path does not exist: " + x);
                }
            }

            return fileSource;
        }

        private ExplicitItemSource GetItems()
        {
            var itemSource = new ExplicitItemSource() { Name = "Items" };

            // Uses the same separators as the files list.
            var cleanData = (Request.QueryString["items"] ?? "").Split(",;|".ToCharArray(),
                StringSplitOptions.RemoveEmptyEntries);
            foreach (var x in cleanData)
            {
                if (string.IsNullOrWhiteSpace(x)) continue;

                var item = GetItem(x);
                itemSource.Entries.Add(new ItemReference(item).ToString());

                var withDescendants = x.EndsWith("/**");
                var withChildren = x.EndsWith("/*");
                if (withDescendants || withChildren)
                {
                    var descendants = withDescendants
                        ? item.Axes.GetDescendants()
                        : item.Children.ToArray();
                    foreach (var descendant in descendants)
                    {
                        itemSource.Entries.Add(new ItemReference(descendant).ToString());
                    }
                }
            }

            return itemSource;
        }

        private static Item GetItem(string path)
        {
            var clearPath = path.TrimEnd('*').Trim('/');
            var db = Factory.GetDatabase(clearPath.Substring(0, clearPath.IndexOf('/')));
            var itemPath = clearPath.Substring(clearPath.IndexOf('/'));
            // A missing item throws instead of adding a null reference.
            var item = db.GetItem(itemPath) ?? throw new InvalidOperationException("Cannot find item: " + clearPath);
            return item;
        }
    }
}
