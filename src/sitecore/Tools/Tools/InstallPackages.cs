/*
 * Installs every Sitecore package file found in a directory and can then delete files from it.
 * Execute runs with security disabled in the shell site context. It resolves the directory from
 * the "dir" parameter, or uses the package folder by default, and finds files matching "filter"
 * (default "*.zip") recursively. Each file is installed in turn with overwrite behaviour.
 * Afterwards the "clean" option can remove files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using Sitecore.Configuration;
using Sitecore.Data.Engines;
using Sitecore.Install;
using Sitecore.Install.Files;
using Sitecore.Install.Framework;
using Sitecore.Install.Items;
using Sitecore.Install.Utils;
using Sitecore.SecurityModel;
using Sitecore.Sites;

namespace Uniform.Sitecore.Tools
{
    public class InstallPackages : ToolPage
    {
        protected override string LoggerName { get; } = "InstallPackages";

        protected override string OperationName { get; } = "Installing packages";

        internal override void Execute(HttpResponseLogger logger, Stopwatch timer)
        {
            using (new SecurityDisabler())
            using (new SiteContextSwitcher(Factory.GetSite("shell")))
            {
                // The website root is the boundary that a caller-supplied directory must stay
                // within.
                var sitecoreRoot = Path.GetFullPath(Server.MapPath("/"));
                var dir = Request.QueryString["dir"];
                if (string.IsNullOrWhiteSpace(dir))
                {
                    dir = Settings.PackagePath;
                }
                else
                {
                    // A leading "/" is treated as a site-relative virtual path, anything else as a
                    // physical path. GetFullPath resolves ".." before the prefix check.
                    dir = Path.GetFullPath(dir.StartsWith("/") ? Server.MapPath(dir) : dir);
                    if (!dir.StartsWith(sitecoreRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new SecurityException("Attempt to use directory outside of website root");
                    }
                }

                var filter = Request.QueryString["filter"];
                if (string.IsNullOrWhiteSpace(filter))
                {
                    filter = "*.zip";
                }

                var installationPackagePaths = Directory.GetFiles(dir, filter, SearchOption.AllDirectories);
                if (installationPackagePaths.Length == 0)
                {
                    var msg = "Directory is empty";
                    // When nothing matches, the directory's files are listed relative to it so the
                    // log shows what was there.
                    var dirContents = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(x => Path.GetFullPath(x).Substring(dir.Length).Trim('\\')).ToArray();
                    if (dirContents.Length > 0)
                    {
                        msg = "Directory contents: \r\n- " + string.Join("\r\n- ", dirContents);
                    }
                    logger.Error("No Sitecore package files were found. " + msg);
                    // The error is logged before throwing, so the response shows why the request
                    // failed.
                    throw new UnsuccessfulRequestException();
                }

                // Packages install in the order GetFiles returns them. An exception from any
                // package stops the rest and skips cleaning.
                foreach (var path in installationPackagePaths)
                {
                    this.InstallPackage(path, logger);
                }

                // The match ignores case. "all" deletes every file under the directory, "packages"
                // deletes files matching the filter, and any other value leaves files in place.
                // Directories themselves are not removed.
                var clean = Request.QueryString["clean"]?.Trim() ?? "";
                switch (clean.ToLower())
                {
                    case "all":
                        logger.Info("Clearing directory...");
                        foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                        {
                            logger.Info("Removing file: " + file);
                            File.Delete(file);
                        }
                        break;
                    case "packages":
                        logger.Info("Removing installed packages...");
                        foreach (var pkg in Directory.GetFiles(dir, filter, SearchOption.AllDirectories))
                        {
                            logger.Info("Removing file: " + pkg);
                            File.Delete(pkg);
                        }
                        break;
                }
            }
        }

        private void InstallPackage(string path, HttpResponseLogger logger)
        {
            logger.Info("Installing Sitecore package: " + Path.GetFileName(path));

            // Each package install runs inside its own SyncOperationContext.
            using (new SyncOperationContext())
            {
                SimpleProcessingContext context = new SimpleProcessingContext();
                // InstallMode.Overwrite makes items in the package replace existing items with the
                // same identity.
                var itemInstallerEvents = new DefaultItemInstallerEvents(new BehaviourOptions(InstallMode.Overwrite, MergeMode.Undefined));
                context.AddAspect(itemInstallerEvents);
                var fileInstallerEvents = new DefaultFileInstallerEvents(true);
                context.AddAspect(fileInstallerEvents);
                Installer installer = new Installer();
                installer.InstallPackage(path, context);

                logger.Info("The package has been installed", this);
            }
        }
    }
}
