using System.Collections.Immutable;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Properties;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// The start of the rule classes for a configured project: each binds its rule from the project's catalogs, or its
    /// fallback rule when the catalogs have none, to a project item or to the project.
    /// </summary>
    internal sealed class ProjectProperties
    {
        /// <summary>
        /// Rule context passed to every item-bound rule below; the NanoDebugger rule binds to the
        /// project, so it takes no context or item name.
        /// </summary>
        private const string FileContext = "File";

        private readonly ConfiguredProject _configuredProject;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectProperties"/> class.
        /// </summary>
        /// <param name="configuredProject">The configured project.</param>
        internal ProjectProperties(ConfiguredProject configuredProject)
        {
            _configuredProject = configuredProject;
        }

        /// <summary>
        /// Gets the properties of a None item.
        /// </summary>
        /// <param name="itemName">The item name (its Include).</param>
        /// <returns>The properties.</returns>
        internal async Task<None> GetNonePropertiesAsync(string itemName)
        {
            // The item type comes from the rule class itself, so these properties only bind when
            // the named item has that type in the project.
            return new None(_configuredProject, await GetCatalogsAsync(), FileContext, null, None.PrimaryDataSourceItemType, itemName);
        }

        /// <summary>
        /// Gets the properties of an EmbeddedResource item.
        /// </summary>
        /// <param name="itemName">The item name (its Include).</param>
        /// <returns>The properties.</returns>
        internal async Task<EmbeddedResource> GetEmbeddedResourcePropertiesAsync(string itemName)
        {
            return new EmbeddedResource(_configuredProject, await GetCatalogsAsync(), FileContext, null, EmbeddedResource.PrimaryDataSourceItemType, itemName);
        }

        /// <summary>
        /// Gets the properties of a Folder item.
        /// </summary>
        /// <param name="itemName">The item name (its Include).</param>
        /// <returns>The properties.</returns>
        internal async Task<Folder> GetFolderPropertiesAsync(string itemName)
        {
            return new Folder(_configuredProject, await GetCatalogsAsync(), FileContext, null, Folder.PrimaryDataSourceItemType, itemName);
        }

        /// <summary>
        /// Gets the NanoDebugger properties of the project.
        /// </summary>
        /// <returns>The properties.</returns>
        internal async Task<NanoDebugger> GetNanoDebuggerPropertiesAsync()
        {
            // Project-level rule, so only the project and catalogs are passed: its values are read
            // from the project, not from any item.
            return new NanoDebugger(_configuredProject, await GetCatalogsAsync());
        }

        /// <summary>
        /// Catalogs are fetched on every call and never cached, so each returned object reflects
        /// the project's property pages at the time of the call.
        /// </summary>
        private Task<IImmutableDictionary<string, IPropertyPagesCatalog>> GetCatalogsAsync()
        {
            return _configuredProject.Services.PropertyPagesCatalog.GetCatalogsAsync();
        }
    }
}
