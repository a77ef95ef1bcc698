// Stand-in for Visual Studio's project system (CPS), Microsoft.VisualStudio.ProjectSystem: the loaded project, its
// configured project and services, and the attributes and contracts that export project components.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ProjectSystem.Properties;
using Microsoft.VisualStudio.ProjectSystem.StandIn;

namespace Microsoft.VisualStudio.ProjectSystem
{
    /// <summary>
    /// A project loaded in Visual Studio, before a configuration is chosen.
    /// </summary>
    public sealed class UnconfiguredProject
    {
        private readonly ConfiguredProject _configuredProject;

        internal UnconfiguredProject(ProjectModel model)
        {
            Model = model;
            _configuredProject = new ConfiguredProject(model);
        }

        /// <summary>
        /// Gets the full path of the project file.
        /// </summary>
        public string FullPath => Model.FullPath;

        internal ProjectModel Model { get; }

        /// <summary>
        /// Gets the configured project Visual Studio suggests (the active configuration).
        /// </summary>
        /// <returns>The configured project.</returns>
        public Task<ConfiguredProject> GetSuggestedConfiguredProjectAsync()
        {
            return Task.FromResult(_configuredProject);
        }
    }

    /// <summary>
    /// A project in one configuration.
    /// </summary>
    public sealed class ConfiguredProject
    {
        internal ConfiguredProject(ProjectModel model)
        {
            Services = new ConfiguredProjectServices(model);
        }

        /// <summary>
        /// Gets the services of the configured project.
        /// </summary>
        public ConfiguredProjectServices Services { get; }
    }

    /// <summary>
    /// The services of a configured project.
    /// </summary>
    public sealed class ConfiguredProjectServices
    {
        internal ConfiguredProjectServices(ProjectModel model)
        {
            AdditionalRuleDefinitions = model;
            PropertyPagesCatalog = model;
            ProjectPropertiesProvider = model;
            SourceItems = model;
        }

        /// <summary>
        /// Gets the service that adds rule definitions to the memory only catalogs.
        /// </summary>
        public IAdditionalRuleDefinitionsService AdditionalRuleDefinitions { get; }

        /// <summary>
        /// Gets the provider of the rule catalogs.
        /// </summary>
        public IPropertyPagesCatalogProvider PropertyPagesCatalog { get; }

        /// <summary>
        /// Gets the provider of the project properties.
        /// </summary>
        public IProjectPropertiesProvider ProjectPropertiesProvider { get; }

        /// <summary>
        /// Gets the provider of the project items.
        /// </summary>
        public IProjectItemProvider SourceItems { get; }
    }

    /// <summary>
    /// A project item.
    /// </summary>
    public interface IProjectItem
    {
        /// <summary>
        /// Gets the evaluated include of the item.
        /// </summary>
        string EvaluatedInclude { get; }
    }

    /// <summary>
    /// Gives the items of a project.
    /// </summary>
    public interface IProjectItemProvider
    {
        /// <summary>
        /// Gets the items of an item type.
        /// </summary>
        /// <param name="itemType">The item type.</param>
        /// <returns>The items, in the project's order.</returns>
        Task<IEnumerable<IProjectItem>> GetItemsAsync(string itemType);
    }

    /// <summary>
    /// A component loaded and unloaded with the project it is exported for.
    /// </summary>
    public interface IProjectDynamicLoadComponent
    {
        /// <summary>
        /// Called when the project is loaded.
        /// </summary>
        /// <returns>A task completing once loaded.</returns>
        Task LoadAsync();
    }

    /// <summary>
    /// The project capabilities an exported component applies to: capability names joined with '&amp;' (all) or
    /// '|' (any), '!' negating one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public sealed class AppliesToAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AppliesToAttribute"/> class.
        /// </summary>
        /// <param name="appliesTo">The capabilities expression.</param>
        public AppliesToAttribute(string appliesTo)
        {
            AppliesTo = appliesTo;
        }

        /// <summary>
        /// Gets the capabilities expression.
        /// </summary>
        public string AppliesTo { get; }
    }

    /// <summary>
    /// The contract names of the project system exports.
    /// </summary>
    public static class ExportContractNames
    {
        /// <summary>
        /// The scopes that components are exported for.
        /// </summary>
        public static class Scopes
        {
            /// <summary>
            /// Components created once per loaded project.
            /// </summary>
            public const string UnconfiguredProject = "Microsoft.VisualStudio.ProjectSystem.UnconfiguredProject";
        }
    }
}
