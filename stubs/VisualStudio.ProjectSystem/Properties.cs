// Stand-in for Visual Studio's project system (CPS), Microsoft.VisualStudio.ProjectSystem.Properties: rule catalogs,
// rules bound to a project or an item, and the project properties.
using System.Collections.Immutable;
using System.Threading.Tasks;
using Microsoft.Build.Framework.XamlTypes;

namespace Microsoft.VisualStudio.ProjectSystem.Properties
{
    /// <summary>
    /// A rule bound to the project or to one of its items.
    /// </summary>
    public interface IRule
    {
        /// <summary>
        /// Gets the file the rule is bound to, null for the project file.
        /// </summary>
        string File { get; }

        /// <summary>
        /// Gets the item type the rule is bound to.
        /// </summary>
        string ItemType { get; }

        /// <summary>
        /// Gets the item name the rule is bound to.
        /// </summary>
        string ItemName { get; }

        /// <summary>
        /// Gets a property of the rule.
        /// </summary>
        /// <param name="propertyName">The property name.</param>
        /// <returns>The property, null if the rule has none of that name.</returns>
        IEvaluatedProperty GetProperty(string propertyName);
    }

    /// <summary>
    /// A rule property that evaluates against the project.
    /// </summary>
    public interface IEvaluatedProperty
    {
        /// <summary>
        /// Gets the evaluated value of the property at the end of the project.
        /// </summary>
        /// <returns>The value, the property's default when the project doesn't set it.</returns>
        Task<string> GetEvaluatedValueAtEndAsync();
    }

    /// <summary>
    /// The rules of one context (Project, File, BrowseObject, ...).
    /// </summary>
    public interface IPropertyPagesCatalog
    {
        /// <summary>
        /// Binds a rule of the catalog to the project or to an item.
        /// </summary>
        /// <param name="schemaName">The rule name.</param>
        /// <param name="file">The file, null for the project file.</param>
        /// <param name="itemType">The item type, null for the project.</param>
        /// <param name="itemName">The item name, null for the project.</param>
        /// <returns>The bound rule, null if the catalog has no such rule.</returns>
        IRule BindToContext(string schemaName, string file, string itemType, string itemName);
    }

    /// <summary>
    /// Gives the rule catalogs of a configured project.
    /// </summary>
    public interface IPropertyPagesCatalogProvider
    {
        /// <summary>
        /// Gets the project's catalogs, by context.
        /// </summary>
        /// <returns>The catalogs.</returns>
        Task<IImmutableDictionary<string, IPropertyPagesCatalog>> GetCatalogsAsync();

        /// <summary>
        /// Gets the catalog of the rules added in memory for a context.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns>The catalog.</returns>
        IPropertyPagesCatalog GetMemoryOnlyCatalog(string context);
    }

    /// <summary>
    /// Adds rule definitions to the memory only catalogs.
    /// </summary>
    public interface IAdditionalRuleDefinitionsService
    {
        /// <summary>
        /// Adds a rule to the memory only catalog of a context.
        /// </summary>
        /// <param name="rule">The rule.</param>
        /// <param name="context">The context.</param>
        void AddRuleDefinition(Rule rule, string context);
    }

    /// <summary>
    /// The context properties are read in: the project file or an item.
    /// </summary>
    public interface IProjectPropertiesContext
    {
        /// <summary>
        /// Gets a value indicating whether the context is the project file.
        /// </summary>
        bool IsProjectFile { get; }

        /// <summary>
        /// Gets the file of the context.
        /// </summary>
        string File { get; }

        /// <summary>
        /// Gets the item type of the context.
        /// </summary>
        string ItemType { get; }

        /// <summary>
        /// Gets the item name of the context.
        /// </summary>
        string ItemName { get; }
    }

    /// <summary>
    /// Gives the properties of a project.
    /// </summary>
    public interface IProjectPropertiesProvider
    {
        /// <summary>
        /// Gets the properties common to the whole project.
        /// </summary>
        /// <returns>The properties.</returns>
        IProjectProperties GetCommonProperties();
    }

    /// <summary>
    /// The properties of a project.
    /// </summary>
    public interface IProjectProperties
    {
        /// <summary>
        /// Gets the evaluated value of a property.
        /// </summary>
        /// <param name="propertyName">The property name.</param>
        /// <returns>The value, empty when the project doesn't set it.</returns>
        Task<string> GetEvaluatedPropertyValueAsync(string propertyName);
    }
}
