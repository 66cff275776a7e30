/*
 * Tool page that removes the tools from the site. It deletes the /Tools folder and the tools
 * assembly in /bin. When the required unicorn parameter is true, it also deletes the matching
 * config files under /App_Config and the listed Unicorn and Rainbow assemblies. All deletion runs
 * inside a SecurityDisabler scope. A missing folder or file is logged as a warning and the run
 * goes on.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Sitecore.SecurityModel;

namespace Uniform.Sitecore.Tools
{
    public class RemoveTools : ToolPage
    {
        protected override string LoggerName { get; } = "RemoveTools";

        protected override string OperationName { get; } = "Removing tools";

        internal override void Execute(HttpResponseLogger logger, Stopwatch timer)
        {
            // bool.Parse accepts only "true" or "false" in any letter case; any other value throws
            // before anything is deleted.
            var alsoRemoveUnicorn = bool.Parse(GetParam("unicorn"));

            using (new SecurityDisabler())
            {
                var dir = Server.MapPath("/Tools");
                if (Directory.Exists(dir))
                {
                    logger.Info("Deleting directory: " + dir);
                    // Recursive delete removes the folder together with all files and subfolders
                    // in it.
                    Directory.Delete(dir, true);
                }
                else
                {
                    logger.Warn("Directory does not exist: " + dir);
                }

                if (alsoRemoveUnicorn)
                {
                    foreach (var configFilter in new[] {"*Unicorn*.config", "Rainbow.config"})
                    {
                        // Searches all subfolders, so a matching config in any nested include
                        // folder is deleted too.
                        foreach (var unicornConfig in Directory.GetFiles(Server.MapPath("/App_Config"), configFilter, SearchOption.AllDirectories))
                        {
                            // GetFiles lists only files that existed at that moment, so the
                            // warning branch is reached only if a file disappears between listing
                            // and deleting.
                            if (File.Exists(unicornConfig))
                            {
                                logger.Info("Deleting file: " + unicornConfig);
                                File.Delete(unicornConfig);
                            }
                            else
                            {
                                logger.Warn("File does not exist: " + unicornConfig);
                            }
                        }
                    }
                }

                var binDir = Server.MapPath("/bin");
                // When /bin is missing, no assembly deletion is attempted and nothing about it is
                // logged.
                if (Directory.Exists(binDir))
                {
                    // Virtual paths, mapped to physical paths one by one in the loop below.
                    var files = new List<string>
                    {
                        "/bin/Uniform.Sitecore.Tools.dll",
                    };
                    if (alsoRemoveUnicorn)
                    {
                        files.AddRange(new []
                        {
                            "/bin/Unicorn.dll",
                            "/bin/Kamsar.WebConsole.dll",
                            "/bin/Rainbow.dll",
                            "/bin/Rainbow.Storage.Sc.dll",
                            "/bin/Rainbow.Storage.Yaml.dll",
                        });
                    }

                    foreach (var item in files)
                    {
                        var path = Server.MapPath(item);
                        if (File.Exists(path))
                        {
                            logger.Info("Deleting file: " + path);
                            File.Delete(path);
                        }
                        else
                        {
                            logger.Warn("File does not exist: " + path);
                        }
                    }
                }
            }
        }
    }
}
