/*
 * Wraps a project-system rule for the EmbeddedResource schema and exposes each of its item
 * properties. When that rule is absent or lacks a property, it falls back to a rule built from
 * XAML embedded in this assembly. Constructors bind the primary rule from a catalog chosen by
 * context, or take one ready-made, and record the project, file, item type and item name. The
 * fallback is built lazily on first need: the XAML is parsed once per process into a shared static
 * Rule, registered on the configured project under a memory-only context, and bound to the same
 * file and item. Without a configured project no fallback is ever built, so every property then
 * comes from the primary rule alone or is null.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Build.Framework.XamlTypes;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Properties;

namespace nanoFramework.Tools.VisualStudio.Extension
{
    /// <summary>
    /// Each instance pairs one optionally bound primary rule with a lazily bound fallback rule for
    /// the same file and item.
    /// </summary>
    internal class EmbeddedResource
    {
        /// <summary>
        /// Shared by all instances: the first instance that needs a fallback parses the XAML and
        /// stores the Rule here, and later instances only register and bind this same object.
        /// </summary>
        private static Rule deserializedFallbackRule;
        /// <summary>
        /// Used as the rule name when binding the primary rule from a catalog, and matched,
        /// ignoring case, against rule names found in the embedded XAML.
        /// </summary>
        internal const string SchemaName = "EmbeddedResource";
        internal const string PrimaryDataSourceItemType = "EmbeddedResource";
        internal const string PrimaryDataSourceLabel = "";

        /// <summary>
        /// The constants below are the keys that the property of the same name passes to
        /// GetProperty on the primary and fallback rules.
        /// </summary>
        internal const string ItemTypeProperty = "{ItemType}";

        internal const string AutoGenProperty = "AutoGen";

        internal const string CopyToOutputDirectoryProperty = "CopyToOutputDirectory";

        internal const string CustomToolProperty = "CustomTool";

        internal const string CustomToolNamespaceProperty = "CustomToolNamespace";

        internal const string DependentUponProperty = "DependentUpon";

        internal const string DesignTimeProperty = "DesignTime";

        internal const string DesignTimeSharedInputProperty = "DesignTimeSharedInput";

        internal const string FullPathProperty = "FullPath";

        internal const string GeneratorProperty = "Generator";

        internal const string LastGenOutputProperty = "LastGenOutput";

        internal const string LinkProperty = "Link";

        internal const string SubTypeProperty = "SubType";

        internal const string VisibleProperty = "Visible";
        /// <summary>
        /// Primary rule; null when the catalog for the requested context was missing, in which case
        /// every property depends on the fallback.
        /// </summary>
        private IRule rule;
        /// <summary>
        /// These three identifiers are the binding arguments reused when the fallback rule is
        /// bound, so both rules describe the same item.
        /// </summary>
        private string file;
        private string itemType;
        private string itemName;
        private ConfiguredProject configuredProject;
        private IImmutableDictionary<string, IPropertyPagesCatalog> catalogs;
        /// <summary>
        /// Per-instance fallback binding; stays null until GeneratedFallbackRule first succeeds.
        /// </summary>
        private IRule fallbackRule;

        /// <summary>
        /// Serialises fallback creation for this instance only; the static deserialized rule is not
        /// guarded by it.
        /// </summary>
        private object locker = new object();

        /// <summary>
        /// String values for CopyToOutputDirectory; the private constructor below makes the class a
        /// holder of constants only.
        /// </summary>
        internal class CopyToOutputDirectoryValues
        {
            internal const string Never = "Never";
            internal const string Always = "Always";
            internal const string PreserveNewest = "PreserveNewest";

            private CopyToOutputDirectoryValues() { }
        }

        /// <summary>
        /// With only a rule, configuredProject stays null, so GeneratedFallbackRule always returns
        /// null and properties come solely from this rule.
        /// </summary>
        internal EmbeddedResource(IRule rule)
        {
            this.rule = rule;
        }

        /// <summary>
        /// GetValueOrDefault yields null when the catalogs lack the context key, GetRule then
        /// returns null, and the instance runs on the fallback rule alone. The null check on
        /// configuredProject runs only after the chained constructor has already bound the rule.
        /// </summary>
        internal EmbeddedResource(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, string file, string itemType, string itemName)
            : this(GetRule(
                catalogs.GetValueOrDefault(context),
                file,
                itemType,
                itemName))
        {

            if (configuredProject == null)
            {
                throw new ArgumentNullException(nameof(configuredProject));
            }

            this.configuredProject = configuredProject;
            this.catalogs = catalogs;
            this.file = file;
            this.itemType = itemType;
            this.itemName = itemName;
        }

        /// <summary>
        /// The checks run after the chained constructor has stored the rule. Copying File, ItemType
        /// and ItemName from the rule makes a later fallback bind to the same item as the supplied
        /// rule.
        /// </summary>
        internal EmbeddedResource(IRule rule, ConfiguredProject configuredProject)
            : this(rule)
        {

            if (rule == null)
            {
                throw new ArgumentNullException(nameof(rule));
            }

            if (configuredProject == null)
            {
                throw new ArgumentNullException(nameof(configuredProject));
            }

            this.configuredProject = configuredProject;
            this.rule = rule;
            file = this.rule.File;
            itemType = this.rule.ItemType;
            itemName = this.rule.ItemName;
        }

        /// <summary>
        /// The file comes from GetContextFile, so a project-file context binds with a null file
        /// rather than the project path.
        /// </summary>
        internal EmbeddedResource(
            ConfiguredProject configuredProject,
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs,
            string context,
            IProjectPropertiesContext propertyContext)
            : this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName)
        {
        }

        /// <summary>
        /// Binds at project scope: the "Project" context with null file, item type and item name.
        /// </summary>
        internal EmbeddedResource(
            ConfiguredProject configuredProject,
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs)
            : this(configuredProject, catalogs, "Project", null, null, null)
        {
        }

        public IRule Rule
        {
            get { return rule; }
        }

        /// <summary>
        /// Lookup order, shared by every property below: use the primary rule, or the fallback if
        /// there is none; if the property is missing there, ask the fallback. For example, a bound
        /// rule without {ItemType} yields the fallback's value, and with neither rule nor project
        /// the result is null.
        /// </summary>
        internal IEvaluatedProperty ItemType
        {
            get
            {
                // Reading GeneratedFallbackRule here may trigger fallback creation even when the
                // primary rule exists.
                IRule boundRule = rule ?? GeneratedFallbackRule;
                if (boundRule == null)
                {
                    return null;
                }

                var value = (IEvaluatedProperty)boundRule.GetProperty(ItemTypeProperty);
                // When the primary rule was null, boundRule already is the fallback, so this
                // second lookup queries the same rule again.
                if (value == null && GeneratedFallbackRule != null)
                {
                    boundRule = GeneratedFallbackRule;
                    value = (IEvaluatedProperty)boundRule.GetProperty(ItemTypeProperty);
                }

                return value;
            }
        }

        internal IEvaluatedProperty AutoGen
        {
            get
            {
                IRule boundRule = rule ?? GeneratedFallbackRule;
                if (boundRule == null)
                {
                    return null;
                }

                var value = (IEvaluatedProperty)boundRule.GetProperty(AutoGenProperty);
                if (value == null && GeneratedFallbackRule != null)
                {
                    boundRule = GeneratedFallbackRule;
                    value = (IEvaluatedProperty)boundRule.GetProperty(AutoGenProperty);
                }

                return value;
            }
        }

        /// <summary>
        /// Same primary-then-fallback lookup as ItemType, for the CopyToOutputDirectory item
        /// metadata.
        /// </summary>
        internal IEvaluatedProperty CopyToOutputDirectory
        {
            get
            {
                IRule boundRule = rule ?? GeneratedFallbackRule;
                if (boundRule == null)
                {
                    return null;
                }

                var value = (IEvaluatedProperty)boundRule.GetProperty(CopyToOutputDirectoryProperty);
                if (value == null && GeneratedFallbackRule != null)
                {
                    boundRule = GeneratedFallbackRule;
                    value = (IEvaluatedProperty)boundRule.GetProperty(CopyToOutputDirectoryProperty);
                }

                return value;
            }
        }

        internal IEvaluatedProperty CustomTool
        {
            get
            {
                IRule boundRule = rule ?? GeneratedFallbackRule;
                if (boundRule == null)
                {
                    return null;
                }

                var value = (IEvaluatedProperty)boundRule.GetProperty(CustomToolProperty);
                if (value == null && GeneratedFallbackRule != null)
                {
                    boundRule = GeneratedFallbackRule;
                    value = (IEvaluatedProperty)boundRule.GetProperty(CustomToolProperty);
                }

                return value;
            }
        }

        /// <summary>
        /// Same lookup pattern; a null result means neither rule defines CustomToolNamespace.
        /// </summary>
        internal IEvaluatedProperty CustomToolNamespace
        {
            get
            {
                IRule boundRule = rule ?? GeneratedFallbackRule;
                if (boundRule == null)
                {
                    return null;
                }

                var value = (IEvaluatedProperty)boundRule.GetProperty(CustomToolNamespaceProperty);
                if (value == null && GeneratedFallbackRule != null)
                {
                    boundRule = GeneratedFallbackRule;
                    value = (IEvaluatedProperty)boundRule.GetProperty(CustomToolNamespaceProperty);
                }

                return value;
            }
        }

        internal IEvaluatedProperty DependentUpon
        {
            get
            {
                IRule boundRule = rule ?? GeneratedFallbackRule;
                if (boundRule == null)
                {
                    return null;
                }

                var value = (IEvaluatedProperty)boundRule.GetProperty(DependentUponProperty);
                if (value == null && GeneratedFallbackRule != null)
                {
                    boundRule = GeneratedFallbackRule;
                    value = (IEvaluatedProperty)boundRule.GetProperty(DependentUponProperty);
                }

                return value;
            }
        }

        internal IEvaluatedProperty DesignTime
        {
            get
            {
                IRule boundRule = rule ?? GeneratedFallbackRule;
                if (boundRule == null)
                {
                    return null;
                }

                var value = (IEvaluatedProperty)boundRule.GetProperty(DesignTimeProperty);
                if (value == null && GeneratedFallbackRule != null)
                {
                    boundRule = GeneratedFallbackRule;
                    value = (IEvaluatedProperty)boundRule.GetProperty(DesignTimeProperty);
                }

                return value;
            }
        }

        internal IEvaluatedProperty DesignTimeSharedInput
        {
            get
            {
                IRule boundRule = rule ?? GeneratedFallbackRule;
                if (boundRule == null)
                {
                    return null;
                }

                var value = (IEvaluatedProperty)boundRule.GetProperty(DesignTimeSharedInputProperty);
                if (value == null && GeneratedFallbackRule != null)
                {
                    boundRule = GeneratedFallbackRule;
                    value = (IEvaluatedProperty)boundRule.GetProperty(DesignTimeSharedInputProperty);
                }

                return value;
            }
        }

        /// <summary>
        /// Same lookup pattern, for the FullPath property.
        /// </summary>
        internal IEvaluatedProperty FullPath
        {
            get
            {
                IRule boundRule = rule ?? GeneratedFallbackRule;
                if (boundRule == null)
                {
                    return null;
                }

                var value = (IEvaluatedProperty)boundRule.GetProperty(FullPathProperty);
                if (value == null && GeneratedFallbackRule != null)
                {
                    boundRule = GeneratedFallbackRule;
                    value = (IEvaluatedProperty)boundRule.GetProperty(FullPathProperty);
                }

                return value;
            }
        }

        internal IEvaluatedProperty Generator
        {
            get
            {
                IRule boundRule = rule ?? GeneratedFallbackRule;
                if (boundRule == null)
                {
                    return null;
                }

                var value = (IEvaluatedProperty)boundRule.GetProperty(GeneratorProperty);
                if (value == null && GeneratedFallbackRule != null)
                {
                    boundRule = GeneratedFallbackRule;
                    value = (IEvaluatedProperty)boundRule.GetProperty(GeneratorProperty);
                }

                return value;
            }
        }

        internal IEvaluatedProperty LastGenOutput
        {
            get
            {
                IRule boundRule = rule ?? GeneratedFallbackRule;
                if (boundRule == null)
                {
                    return null;
                }

                var value = (IEvaluatedProperty)boundRule.GetProperty(LastGenOutputProperty);
                if (value == null && GeneratedFallbackRule != null)
                {
                    boundRule = GeneratedFallbackRule;
                    value = (IEvaluatedProperty)boundRule.GetProperty(LastGenOutputProperty);
                }

                return value;
            }
        }

        /// <summary>
        /// Same lookup pattern, for the Link property.
        /// </summary>
        internal IEvaluatedProperty Link
        {
            get
            {
                IRule boundRule = rule ?? GeneratedFallbackRule;
                if (boundRule == null)
                {
                    return null;
                }

                var value = (IEvaluatedProperty)boundRule.GetProperty(LinkProperty);
                if (value == null && GeneratedFallbackRule != null)
                {
                    boundRule = GeneratedFallbackRule;
                    value = (IEvaluatedProperty)boundRule.GetProperty(LinkProperty);
                }

                return value;
            }
        }

        internal IEvaluatedProperty SubType
        {
            get
            {
                IRule boundRule = rule ?? GeneratedFallbackRule;
                if (boundRule == null)
                {
                    return null;
                }

                var value = (IEvaluatedProperty)boundRule.GetProperty(SubTypeProperty);
                if (value == null && GeneratedFallbackRule != null)
                {
                    boundRule = GeneratedFallbackRule;
                    value = (IEvaluatedProperty)boundRule.GetProperty(SubTypeProperty);
                }

                return value;
            }
        }

        /// <summary>
        /// Same lookup pattern, for the Visible property; the last of the per-property accessors.
        /// </summary>
        internal IEvaluatedProperty Visible
        {
            get
            {
                IRule boundRule = rule ?? GeneratedFallbackRule;
                if (boundRule == null)
                {
                    return null;
                }

                var value = (IEvaluatedProperty)boundRule.GetProperty(VisibleProperty);
                if (value == null && GeneratedFallbackRule != null)
                {
                    boundRule = GeneratedFallbackRule;
                    value = (IEvaluatedProperty)boundRule.GetProperty(VisibleProperty);
                }

                return value;
            }
        }

        /// <summary>
        /// Lazily creates the fallback with double-checked locking and returns null when no
        /// configured project was given.
        /// </summary>
        private IRule GeneratedFallbackRule
        {
            get
            {
                // The unlocked check skips the lock once the fallback exists, and a missing
                // project avoids locking altogether.
                if (fallbackRule == null && configuredProject != null)
                {
                    Monitor.Enter(locker);
                    try
                    {
                        // Rechecked under the lock so two threads racing past the outer check do
                        // not both register and bind a fallback.
                        if (fallbackRule == null)
                        {
                            InitializeFallbackRule();
                        }
                    }
                    finally
                    {
                        // Released in finally so an exception from initialization does not leave
                        // the lock held for later callers.
                        Monitor.Exit(locker);
                    }
                }

                return fallbackRule;
            }
        }

        /// <summary>
        /// A null catalog gives a null rule instead of throwing, which the constructors treat as
        /// "no primary rule".
        /// </summary>
        private static IRule GetRule(IPropertyPagesCatalog catalog, string file, string itemType, string itemName)
        {
            if (catalog == null)
            {
                return null;
            }

            return catalog.BindToContext(SchemaName, file, itemType, itemName);
        }

        /// <summary>
        /// Project-file contexts map to a null file so the rule binds at project level; otherwise
        /// the context's own file is used.
        /// </summary>
        private static string GetContextFile(IProjectPropertiesContext propertiesContext)
        {
            if (propertiesContext.IsProjectFile)
            {
                return null;
            }

            return propertiesContext.File;
        }

        /// <summary>
        /// Must run with configuredProject set; the early return keeps fallbackRule null, and
        /// GeneratedFallbackRule then returns null.
        /// </summary>
        private void InitializeFallbackRule()
        {
            if (configuredProject == null)
            {
                return;
            }

            // The XAML is parsed only while the static rule is still unset; registration and
            // binding below run for every instance that initializes.
            if (deserializedFallbackRule == null)
            {
                Stream xaml = null;
                try
                {
                    var assembly = Assembly.GetExecutingAssembly();
                    // Reads the rule XAML compiled into this assembly under a fixed manifest
                    // resource name.
                    xaml = assembly.GetManifestResourceStream("XamlRuleToCode:EmbeddedResource.xaml");
                    // Loads the XAML object graph as a project schema node so its Rule objects can
                    // be enumerated.
                    var schemaNode = System.Xaml.XamlServices.Load(xaml) as IProjectSchemaNode;
                    foreach (var value in schemaNode.GetSchemaObjects(typeof(Rule)))
                    {
                        // Stops at the first match, so only one EmbeddedResource rule from the
                        // XAML is ever kept.
                        if (deserializedFallbackRule != null)
                            break;
                        var candidateRule = value as Rule;
                        // Only the rule named after SchemaName, compared case-insensitively, is
                        // taken from the schema.
                        if (StringComparer.OrdinalIgnoreCase.Equals(candidateRule.Name, SchemaName))
                        {
                            // The rule is renamed before it is stored, giving the registered
                            // fallback a name distinct from SchemaName; the binding below uses
                            // this new name.
                            candidateRule.Name = "02c1f2bd0017b0f0ce50f8d8bbbd6fc5906291a4a5c787666e25ebf339f776d7";
                            deserializedFallbackRule = candidateRule;
                        }
                    }
                }
                finally
                {
                    // Disposed in finally so the resource stream is closed even when parsing or
                    // enumeration throws.
                    xaml?.Dispose();
                }
            }

            // Registers the rule definition under a named context before the catalog for that
            // context is fetched and bound by rule name.
            configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(deserializedFallbackRule, "FallbackRuleCodeGenerationContext");
            // A memory-only catalog for the same context name as the registration just made.
            IPropertyPagesCatalog catalog = configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
            // Binds with the identifiers recorded by the constructor, so the fallback targets the
            // same file and item as the primary rule.
            fallbackRule = catalog.BindToContext(deserializedFallbackRule.Name, file, itemType, itemName);
        }
    }
    }
