/*
 * Creates an API key item with a given name and GUID in each database that Factory returns.
 * Databases that already hold an item with that ID are skipped, as are databases without the key
 * template. Each new key allows any CORS origin and any controller.
 */
using System;
using System.Diagnostics;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.SecurityModel;

namespace Uniform.Sitecore.Tools
{
    public class CreateApiKey : ToolPage
    {
        protected override string LoggerName { get; } = "CreateApiKey";

        protected override string OperationName { get; } = "Creating API Key in all databases";

        internal override void Execute(HttpResponseLogger logger, Stopwatch timer)
        {
            var apiKeyName = GetParam("apiKeyName");
            var apiKeyId = GetParam("apiKeyID");
            // The ID is checked up front because it is later parsed into a Sitecore ID for the new
            // item.
            if (!Guid.TryParse(apiKeyId, out var _))
            {
                throw new InvalidOperationException("The apiKeyID is not a GUID: " + apiKeyId);
            }

            using (new SecurityDisabler())
            {
                var databases = Factory.GetDatabases();
                foreach (var db in databases)
                {
                    // The lookup by ID makes reruns skip databases where the key was already
                    // created.
                    if (db.GetItem(apiKeyId) != null)
                    {
                        logger.Info("Skipping creating api key in " + db.Name + " (already exists)", this);
                        continue;
                    }

                    logger.Info("Creating api key in " + db.Name + "...", this);
                    var apiKeyTemplate = db.GetItem("{A6868D65-D612-401F-A40A-CD5BA0857B81}");
                    if (apiKeyTemplate == null)
                    {
                        logger.Info("Skipping creating api key in " + db.Name + " (template is missing)", this);
                        continue;
                    }

                    // A missing root throws and stops the loop; keys already created in earlier
                    // databases remain.
                    var apiKeysRoot = db.GetItem("{59B41B5F-E22E-460B-941E-FB64FE8DA8FC}") ?? throw new InvalidOperationException("root");
                    var item = apiKeysRoot.Add(apiKeyName, new TemplateID(apiKeyTemplate.ID), new ID(apiKeyId)) ?? throw new InvalidOperationException("Failed to create an item");
                    // Field writes must sit between BeginEdit and EndEdit to be saved.
                    item.Editing.BeginEdit();
                    item["CORS Origins"] = "*";
                    item["AllowedControllers"] = "*";
                    item.Editing.EndEdit();

                    logger.Info(string.Format("API key item has been created. Db: {0}, Item: {1}, Elapsed: {2}", db.Name, item.Paths.FullPath, timer.Elapsed), this);
                }
            }
        }
    }
}
