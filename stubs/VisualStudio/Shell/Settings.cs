// Stand-in for Visual Studio's settings store (Microsoft.VisualStudio.Shell.Settings.ShellSettingsManager and
// Microsoft.VisualStudio.Settings.WritableSettingsStore): the user settings of Visual Studio, kept here in an XML file
// named by the environment variable VS_STANDIN_SETTINGS (default <LocalApplicationData>/VisualStudioStandIn/settings.xml).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.VisualStudio.Settings;

namespace Microsoft.VisualStudio.Settings
{
    /// <summary>The scope of a settings store.</summary>
    public enum SettingsScope
    {
        /// <summary>The settings of the user.</summary>
        UserSettings = 2,
    }

    /// <summary>
    /// A settings store: collections (paths separated by '\') holding named values.
    /// </summary>
    public sealed class WritableSettingsStore
    {
        private static readonly Dictionary<string, WritableSettingsStore> s_stores = new Dictionary<string, WritableSettingsStore>();
        private readonly string _file;
        private readonly XElement _root;

        private WritableSettingsStore(string file)
        {
            _file = file;
            _root = File.Exists(file) ? XElement.Load(file) : new XElement("settings");
        }

        /// <summary>Tells whether the collection exists.</summary>
        public bool CollectionExists(string collectionPath)
        {
            lock (_root)
            {
                return Collection(collectionPath) != null;
            }
        }

        /// <summary>Creates the collection and its parents, when they don't exist.</summary>
        public void CreateCollection(string collectionPath)
        {
            lock (_root)
            {
                string[] parts = collectionPath.Split('\\');
                for (int i = 1; i <= parts.Length; i++)
                {
                    string path = string.Join("\\", parts.Take(i));
                    if (Collection(path) == null)
                    {
                        _root.Add(new XElement("collection", new XAttribute("path", path)));
                    }
                }

                Save();
            }
        }

        /// <summary>Reads a boolean, or the default when there is none.</summary>
        public bool GetBoolean(string collectionPath, string propertyName, bool defaultValue)
        {
            string value = GetString(collectionPath, propertyName, null);
            return value == null ? defaultValue : bool.Parse(value);
        }

        /// <summary>Writes a boolean.</summary>
        public void SetBoolean(string collectionPath, string propertyName, bool value) => SetString(collectionPath, propertyName, value.ToString());

        /// <summary>Reads a string, or the default when there is none.</summary>
        public string GetString(string collectionPath, string propertyName, string defaultValue)
        {
            lock (_root)
            {
                return Property(collectionPath, propertyName)?.Value ?? defaultValue;
            }
        }

        /// <summary>Writes a string; the collection must exist.</summary>
        public void SetString(string collectionPath, string propertyName, string value)
        {
            lock (_root)
            {
                XElement collection = Collection(collectionPath) ?? throw new ArgumentException($"The collection {collectionPath} doesn't exist.", nameof(collectionPath));
                Property(collectionPath, propertyName)?.Remove();
                collection.Add(new XElement("property", new XAttribute("name", propertyName), value));
                Save();
            }
        }

        internal static WritableSettingsStore Open()
        {
            string file = Environment.GetEnvironmentVariable("VS_STANDIN_SETTINGS");
            if (string.IsNullOrEmpty(file))
            {
                file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VisualStudioStandIn", "settings.xml");
            }

            lock (s_stores)
            {
                if (!s_stores.TryGetValue(file, out WritableSettingsStore store))
                {
                    s_stores[file] = store = new WritableSettingsStore(file);
                }

                return store;
            }
        }

        private XElement Collection(string path) => _root.Elements("collection").FirstOrDefault(c => (string)c.Attribute("path") == path);

        private XElement Property(string path, string name) => Collection(path)?.Elements("property").FirstOrDefault(p => (string)p.Attribute("name") == name);

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_file)));
            _root.Save(_file);
        }
    }
}

namespace Microsoft.VisualStudio.Shell.Settings
{
    /// <summary>
    /// Gives the settings stores of Visual Studio.
    /// </summary>
    public sealed class ShellSettingsManager
    {
        /// <summary>Initializes a new instance of the <see cref="ShellSettingsManager"/> class.</summary>
        public ShellSettingsManager(IServiceProvider serviceProvider)
        {
        }

        /// <summary>Gets the writable store of the scope.</summary>
        public WritableSettingsStore GetWritableSettingsStore(SettingsScope scope) => WritableSettingsStore.Open();
    }
}
