// Stand-in for Visual Studio's project system (CPS) at work: it opens a project file (MSBuild XML), evaluates its
// properties and items, builds the rule catalogs from its PropertyPageSchema items, binds rules to the project or to an
// item, and creates the components the extension exports for the loaded project.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xaml;
using System.Xml.Linq;
using Microsoft.Build.Framework.XamlTypes;
using Microsoft.VisualStudio.ProjectSystem.Properties;

namespace Microsoft.VisualStudio.ProjectSystem.StandIn
{
    /// <summary>
    /// Opens projects the way Visual Studio's project system does.
    /// </summary>
    public static class ProjectSystemStandIn
    {
        /// <summary>
        /// Opens a project file, then creates and loads the components that the extension exports for the
        /// UnconfiguredProject scope and whose AppliesTo matches the project's capabilities.
        /// </summary>
        /// <param name="projectFile">The project file.</param>
        /// <param name="extension">The extension assembly.</param>
        /// <returns>The loaded project.</returns>
        public static async Task<UnconfiguredProject> OpenProjectAsync(string projectFile, Assembly extension)
        {
            UnconfiguredProject project = new UnconfiguredProject(new ProjectModel(Path.GetFullPath(projectFile)));

            Type[] types;
            try
            {
                types = extension.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // the types deriving from WPF ones don't load under Mono
                types = ex.Types;
            }

            foreach (Type type in types)
            {
                if (type == null ||
                    !type.GetCustomAttributes<ExportAttribute>().Any(e => e.ContractName == ExportContractNames.Scopes.UnconfiguredProject) ||
                    !AppliesTo(type.GetCustomAttribute<AppliesToAttribute>()?.AppliesTo, project.Model.Capabilities))
                {
                    continue;
                }

                ConstructorInfo constructor = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .First(c => c.IsDefined(typeof(ImportingConstructorAttribute)) || c.GetParameters().Length == 0);
                object component = constructor.Invoke(constructor.GetParameters().Length == 0 ? null : new object[] { project });

                if (component is IProjectDynamicLoadComponent loadComponent)
                {
                    await loadComponent.LoadAsync();
                }
            }

            return project;
        }

        /// <summary>
        /// Matches an AppliesTo expression ('|' between alternatives, '&amp;' between the capabilities they all need, '!'
        /// for one that must be missing). Components without one apply to no project.
        /// </summary>
        private static bool AppliesTo(string expression, ISet<string> capabilities)
        {
            return expression != null && expression.Split('|').Any(alternative => alternative.Split('&').All(term =>
            {
                term = term.Trim();
                return term.StartsWith("!") ? !capabilities.Contains(term.Substring(1).Trim()) : capabilities.Contains(term);
            }));
        }
    }

    /// <summary>
    /// An evaluated project file: its properties, its items and its rule catalogs, offered as the services of the
    /// configured project.
    /// </summary>
    internal sealed class ProjectModel : IPropertyPagesCatalogProvider, IAdditionalRuleDefinitionsService, IProjectPropertiesProvider, IProjectProperties, IProjectItemProvider
    {
        private static readonly Regex s_propertyReference = new Regex(@"\$\(([^)]+)\)");
        private static readonly Regex s_comparison = new Regex(@"^\s*'([^']*)'\s*(==|!=)\s*'([^']*)'\s*$");
        private static readonly string[] s_itemAttributes = { "Include", "Exclude", "Remove", "Update", "Condition" };

        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Item> _items = new List<Item>();
        private readonly Dictionary<string, Catalog> _catalogs = new Dictionary<string, Catalog>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, Catalog> _memoryOnlyCatalogs = new ConcurrentDictionary<string, Catalog>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads and evaluates a project file: the properties first, then the items, as MSBuild does. Imports are not
        /// followed; conditions may compare two quoted values with == or !=, any other condition is false.
        /// </summary>
        /// <param name="fullPath">The full path of the project file.</param>
        internal ProjectModel(string fullPath)
        {
            FullPath = fullPath;
            Directory = Path.GetDirectoryName(fullPath);
            _properties["MSBuildProjectDirectory"] = Directory;
            _properties["MSBuildProjectName"] = Path.GetFileNameWithoutExtension(fullPath);

            // the conditions are evaluated lazily, each when reached, with the properties set before it
            XElement[] groups = XDocument.Load(fullPath).Root.Elements().ToArray();

            foreach (XElement property in groups.Where(g => g.Name.LocalName == "PropertyGroup" && IsTrue(g)).SelectMany(g => g.Elements()).Where(IsTrue))
            {
                _properties[property.Name.LocalName] = Expand(property.Value);
            }

            foreach (XElement element in groups.Where(g => g.Name.LocalName == "ItemGroup" && IsTrue(g)).SelectMany(g => g.Elements()).Where(IsTrue))
            {
                foreach (string include in Expand((string)element.Attribute("Include") ?? string.Empty).Split(';').Select(i => i.Trim()).Where(i => i.Length > 0))
                {
                    Item item = new Item(this, element.Name.LocalName, include);

                    foreach (XAttribute metadata in element.Attributes().Where(a => !s_itemAttributes.Contains(a.Name.LocalName)))
                    {
                        item.Metadata[metadata.Name.LocalName] = Expand(metadata.Value);
                    }

                    foreach (XElement metadata in element.Elements().Where(IsTrue))
                    {
                        item.Metadata[metadata.Name.LocalName] = Expand(metadata.Value);
                    }

                    _items.Add(item);
                }
            }

            Capabilities = new HashSet<string>(Items("ProjectCapability").Select(i => i.EvaluatedInclude), StringComparer.OrdinalIgnoreCase);

            // the nanoFramework project system's targets, which are not imported here, give .nfproj projects this capability
            if (string.Equals(Path.GetExtension(fullPath), ".nfproj", StringComparison.OrdinalIgnoreCase))
            {
                Capabilities.Add("NanoCSharpProject");
            }

            // each PropertyPageSchema item is a rule file, its Context metadata names the catalogs that get its rules
            foreach (Item schema in Items("PropertyPageSchema"))
            {
                IProjectSchemaNode node = (IProjectSchemaNode)XamlServices.Load(schema.GetMetadata("FullPath"));
                string contexts = schema.GetMetadata("Context");

                foreach (string context in (string.IsNullOrEmpty(contexts) ? "Project" : contexts).Split(';'))
                {
                    if (!_catalogs.TryGetValue(context.Trim(), out Catalog catalog))
                    {
                        _catalogs[context.Trim()] = catalog = new Catalog(this);
                    }

                    foreach (Rule rule in node.GetSchemaObjects(typeof(Rule)))
                    {
                        catalog.Rules[rule.Name] = rule;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the full path of the project file.
        /// </summary>
        internal string FullPath { get; }

        /// <summary>
        /// Gets the folder of the project file.
        /// </summary>
        internal string Directory { get; }

        /// <summary>
        /// Gets the project's capabilities.
        /// </summary>
        internal ISet<string> Capabilities { get; }

        /// <inheritdoc/>
        public Task<IImmutableDictionary<string, IPropertyPagesCatalog>> GetCatalogsAsync()
        {
            return Task.FromResult<IImmutableDictionary<string, IPropertyPagesCatalog>>(
                _catalogs.ToImmutableDictionary(c => c.Key, c => (IPropertyPagesCatalog)c.Value, StringComparer.OrdinalIgnoreCase));
        }

        /// <inheritdoc/>
        public IPropertyPagesCatalog GetMemoryOnlyCatalog(string context)
        {
            return _memoryOnlyCatalogs.GetOrAdd(context, _ => new Catalog(this));
        }

        /// <inheritdoc/>
        public void AddRuleDefinition(Rule rule, string context)
        {
            _memoryOnlyCatalogs.GetOrAdd(context, _ => new Catalog(this)).Rules[rule.Name] = rule;
        }

        /// <inheritdoc/>
        public IProjectProperties GetCommonProperties()
        {
            return this;
        }

        /// <inheritdoc/>
        public Task<string> GetEvaluatedPropertyValueAsync(string propertyName)
        {
            return Task.FromResult(GetPropertyValue(propertyName));
        }

        /// <inheritdoc/>
        public Task<IEnumerable<IProjectItem>> GetItemsAsync(string itemType)
        {
            return Task.FromResult<IEnumerable<IProjectItem>>(Items(itemType).ToList());
        }

        /// <summary>
        /// Evaluates a rule property: from the metadata of the item the rule is bound to when the property's data source
        /// (or else the rule's) has an item type, from the project's properties otherwise; the property's default when
        /// that is empty.
        /// </summary>
        internal string Evaluate(Rule rule, BaseProperty property, string itemType, string itemName)
        {
            DataSource source = property.DataSource ?? rule.DataSource;
            string name = source?.PersistedName ?? property.Name;
            string value;

            if (source?.ItemType == null)
            {
                value = GetPropertyValue(name);
            }
            else
            {
                Item item = Items(itemType ?? source.ItemType).FirstOrDefault(i => string.Equals(i.EvaluatedInclude, itemName, StringComparison.OrdinalIgnoreCase));
                value = name == "{ItemType}" ? item?.ItemType : item?.GetMetadata(name);
            }

            return string.IsNullOrEmpty(value) ? property.Default ?? string.Empty : value;
        }

        private IEnumerable<Item> Items(string itemType)
        {
            return _items.Where(i => string.Equals(i.ItemType, itemType, StringComparison.OrdinalIgnoreCase));
        }

        private string GetPropertyValue(string name)
        {
            // as in MSBuild, the environment variables are properties too
            return _properties.TryGetValue(name, out string value) ? value : Environment.GetEnvironmentVariable(name) ?? string.Empty;
        }

        private string Expand(string value)
        {
            return s_propertyReference.Replace(value, m => GetPropertyValue(m.Groups[1].Value)).Trim();
        }

        private bool IsTrue(XElement element)
        {
            string condition = (string)element.Attribute("Condition");
            if (condition == null)
            {
                return true;
            }

            Match comparison = s_comparison.Match(Expand(condition));
            return comparison.Success && string.Equals(comparison.Groups[1].Value, comparison.Groups[3].Value, StringComparison.OrdinalIgnoreCase) == (comparison.Groups[2].Value == "==");
        }

        /// <summary>
        /// A project item with its metadata.
        /// </summary>
        private sealed class Item : IProjectItem
        {
            private readonly ProjectModel _project;

            internal Item(ProjectModel project, string itemType, string include)
            {
                _project = project;
                ItemType = itemType;
                EvaluatedInclude = include;
            }

            /// <summary>
            /// Gets the item type.
            /// </summary>
            public string ItemType { get; }

            /// <inheritdoc/>
            public string EvaluatedInclude { get; }

            /// <summary>
            /// Gets the metadata set in the project file.
            /// </summary>
            internal Dictionary<string, string> Metadata { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Gets a metadata value: the well-known FullPath and Identity, or one set in the project file.
            /// </summary>
            internal string GetMetadata(string name)
            {
                switch (name)
                {
                    case "FullPath":
                        return Path.GetFullPath(Path.Combine(_project.Directory, EvaluatedInclude.Replace('\\', Path.DirectorySeparatorChar)));
                    case "Identity":
                        return EvaluatedInclude;
                    default:
                        return Metadata.TryGetValue(name, out string value) ? value : null;
                }
            }
        }

        /// <summary>
        /// The rules of one context.
        /// </summary>
        private sealed class Catalog : IPropertyPagesCatalog
        {
            private readonly ProjectModel _project;

            internal Catalog(ProjectModel project)
            {
                _project = project;
            }

            /// <summary>
            /// Gets the rules, by name.
            /// </summary>
            internal ConcurrentDictionary<string, Rule> Rules { get; } = new ConcurrentDictionary<string, Rule>(StringComparer.OrdinalIgnoreCase);

            /// <inheritdoc/>
            public IRule BindToContext(string schemaName, string file, string itemType, string itemName)
            {
                return Rules.TryGetValue(schemaName, out Rule rule) ? new BoundRule(_project, rule, file, itemType, itemName) : null;
            }
        }

        /// <summary>
        /// A rule bound to the project or to an item.
        /// </summary>
        private sealed class BoundRule : IRule
        {
            private readonly ProjectModel _project;
            private readonly Rule _rule;

            internal BoundRule(ProjectModel project, Rule rule, string file, string itemType, string itemName)
            {
                _project = project;
                _rule = rule;
                File = file;
                ItemType = itemType;
                ItemName = itemName;
            }

            /// <inheritdoc/>
            public string File { get; }

            /// <inheritdoc/>
            public string ItemType { get; }

            /// <inheritdoc/>
            public string ItemName { get; }

            /// <inheritdoc/>
            public IEvaluatedProperty GetProperty(string propertyName)
            {
                BaseProperty property = _rule.Properties.FirstOrDefault(p => p.Name == propertyName);
                return property == null ? null : new EvaluatedProperty(() => _project.Evaluate(_rule, property, ItemType, ItemName));
            }
        }

        /// <summary>
        /// A rule property, evaluated when read.
        /// </summary>
        private sealed class EvaluatedProperty : IEvaluatedProperty
        {
            private readonly Func<string> _evaluate;

            internal EvaluatedProperty(Func<string> evaluate)
            {
                _evaluate = evaluate;
            }

            /// <inheritdoc/>
            public Task<string> GetEvaluatedValueAtEndAsync()
            {
                return Task.FromResult(_evaluate());
            }
        }
    }
}
