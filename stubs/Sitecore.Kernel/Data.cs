// Stand-in for Sitecore's databases and items: each database holds its items in memory for the
// life of the application, seeded from the <databases> of App_Config/Sitecore.config.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Sitecore.Data.Items;
using Sitecore.Globalization;

namespace Sitecore.Data
{
    public class Database
    {
        private readonly Dictionary<Guid, Item> items = new Dictionary<Guid, Item>();

        internal Database(XElement database)
        {
            Name = (string)database.Attribute("name");
            foreach (var item in database.Elements("item"))
            {
                Load(item, null);
            }
        }

        public string Name { get; }

        /// <summary>
        /// Fixed to English alone in this stub, unlike Sitecore, which lists the languages defined
        /// in the database.
        /// </summary>
        public Language[] Languages { get; } = { Language.Parse("en") };

        public Item GetItem(string pathOrId)
        {
            if (Guid.TryParse(pathOrId, out var guid))
            {
                return GetItem(new ID(guid));
            }

            var path = pathOrId.TrimEnd('/');
            return All().FirstOrDefault(x => string.Equals(x.Paths.FullPath, path, StringComparison.OrdinalIgnoreCase));
        }

        internal Item GetItem(ID id)
        {
            lock (items)
            {
                return items.TryGetValue(id.Guid, out var item) ? item : null;
            }
        }

        internal Item[] All()
        {
            lock (items)
            {
                return items.Values.ToArray();
            }
        }

        // Creates the item, or updates the one with that ID, under the parent (null for a root item).
        internal Item Put(ID id, string name, ID templateId, Item parent, IDictionary<string, string> fields)
        {
            lock (items)
            {
                if (!items.TryGetValue(id.Guid, out var item))
                {
                    items[id.Guid] = item = new Item(this, id);
                }

                item.Name = name;
                item.TemplateID = templateId;
                item.Parent = parent;
                item.Fields = new Dictionary<string, string>(fields, StringComparer.OrdinalIgnoreCase);

                return item;
            }
        }

        // Loads an <item name id template> element with its <field name> and <item> children.
        internal Item Load(XElement element, Item parent)
        {
            var id = element.Attribute("id") is XAttribute attribute ? new ID(attribute.Value) : new ID(Guid.NewGuid());
            var template = element.Attribute("template") is XAttribute t ? new ID(t.Value) : new ID(Guid.Empty);
            var fields = element.Elements("field").ToDictionary(x => (string)x.Attribute("name"), x => x.Value);
            var item = Put(id, (string)element.Attribute("name"), template, parent, fields);
            foreach (var child in element.Elements("item"))
            {
                Load(child, item);
            }

            return item;
        }
    }

    public class ID
    {
        internal ID(Guid guid) => Guid = guid;

        public ID(string id) : this(Guid.Parse(id)) { }

        internal Guid Guid { get; }

        public override string ToString() => Guid.ToString("B").ToUpperInvariant();
    }

    public class TemplateID
    {
        public TemplateID(ID id) => ID = id;

        internal ID ID { get; }
    }

    public class DatabaseSwitcher : IDisposable
    {
        /// <summary>
        /// Ignores the database in this stub, unlike Sitecore, where it becomes the context
        /// database until disposal.
        /// </summary>
        public DatabaseSwitcher(Database database) { }

        public void Dispose() { }
    }
}

namespace Sitecore.Data.Engines
{
    public class SyncOperationContext : IDisposable
    {
        public void Dispose() { }
    }
}

namespace Sitecore.Data.Items
{
    public class Item
    {
        internal Item(Database database, ID id)
        {
            Database = database;
            ID = id;
        }

        internal Database Database { get; }

        public ID ID { get; }

        internal string Name { get; set; }

        internal ID TemplateID { get; set; }

        internal Item Parent { get; set; }

        internal Dictionary<string, string> Fields { get; set; }

        public string this[string fieldName]
        {
            get => Fields.TryGetValue(fieldName, out var value) ? value : "";
            // Writes at once even outside BeginEdit and EndEdit, unlike Sitecore, which throws
            // when a field is set on an item not in editing mode.
            set => Fields[fieldName] = value;
        }

        public IEnumerable<Item> Children => Database.All().Where(x => x.Parent == this);

        public ItemAxes Axes => new ItemAxes(this);

        public ItemEditing Editing { get; } = new ItemEditing();

        public ItemPath Paths => new ItemPath(this);

        public Item Add(string name, TemplateID template, ID newId) => Database.Put(newId, name, template.ID, this, new Dictionary<string, string>());
    }

    public class ItemAxes
    {
        private readonly Item item;

        internal ItemAxes(Item item) => this.item = item;

        public Item[] GetDescendants() => item.Children.SelectMany(x => new[] { x }.Concat(x.Axes.GetDescendants())).ToArray();
    }

    // Items are written at once, so an edit needs no opening or closing.
    public class ItemEditing
    {
        public void BeginEdit() { }

        public void EndEdit() { }
    }

    public class ItemPath
    {
        private readonly Item item;

        internal ItemPath(Item item) => this.item = item;

        public string FullPath => (item.Parent == null ? "" : item.Parent.Paths.FullPath) + "/" + item.Name;
    }
}
