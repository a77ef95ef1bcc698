/*
 * Wraps the project-system rule named None so callers can read item metadata, such as
 * CopyToOutputDirectory, Link or DependentUpon, as evaluated properties for one project, file or
 * item context. Construction binds the None rule from the catalog picked by the context key. Each
 * property getter reads from that bound rule and, when the rule is absent or lacks the property,
 * turns to a second rule deserialized from an embedded XAML resource and registered in a
 * memory-only catalog. That fallback is built lazily under a per-instance lock, while its parsed
 * XAML form is cached in a static field and reused by later instances. The file, item type and
 * item name kept at construction are what the fallback is later bound to, so both rules describe
 * the same item.
 */
namespace nanoFramework.Tools.VisualStudio.Extension {
    using Microsoft.VisualStudio.ProjectSystem;
    using Microsoft.VisualStudio.ProjectSystem.Properties;
    using System;
    using System.Collections.Immutable;
    using System.ComponentModel.Composition;
    using System.Reflection;
    using System.Resources;
    using System.Runtime.CompilerServices;
    using System.Xaml;
    
    
    /// <summary>
    /// Files classified as None for build, not loaded into Visual Studio
    /// </summary>
    internal class None {
        
        /// <summary>
        /// Holds the deserialized version of the <see cref="Rule"/> this type was generated from.
        /// </summary>
        private static Microsoft.Build.Framework.XamlTypes.Rule deserializedFallbackRule;
        
        /// <summary>
        /// The schema name of the rule from which properties are accessed.
        /// </summary>
        #pragma warning disable 169
        internal const string SchemaName = "None";
        #pragma warning restore 169
        
        /// <summary>
        /// The name of the data source for the primary rule associated with this type at the unconfigured project scope.
        /// </summary>
        #pragma warning disable 414
        internal const string PrimaryDataSourceItemType = "None";
        #pragma warning restore 414
        
        /// <summary>
        /// The value found on the context attribute of a data source element that indicates billind to the first given item type.
        /// </summary>
        #pragma warning disable 414
        internal const string PrimaryDataSourceLabel = "";
        #pragma warning restore 414

        /// <summary>
        /// Storage for the &lt;see cref="ItemTypeDirectory{}.ItemType"/&gt; property.
        /// </summary>
        internal const string ItemTypeProperty = "{ItemType}";

        /// <summary>
        /// Storage for the AutoGen item property.
        /// </summary>
        internal const string AutoGenProperty = "AutoGen";

        /// <summary>
        /// Storage for the CopyToOutputDirectory item property.
        /// </summary>
        internal const string CopyToOutputDirectoryProperty = "CopyToOutputDirectory";

        /// <summary>
        /// Storage for the CustomTool item property.
        /// </summary>
        internal const string CustomToolProperty = "CustomTool";

        /// <summary>
        /// Storage for the CustomToolNamespace item property.
        /// </summary>
        internal const string CustomToolNamespaceProperty = "CustomToolNamespace";

        /// <summary>
        /// Storage for the DependentUpon item property.
        /// </summary>
        internal const string DependentUponProperty = "DependentUpon";

        /// <summary>
        /// Storage for the DesignTime item property.
        /// </summary>
        internal const string DesignTimeProperty = "DesignTime";

        /// <summary>
        /// Storage for the DesignTimeSharedInput item property.
        /// </summary>
        internal const string DesignTimeSharedInputProperty = "DesignTimeSharedInput";

        /// <summary>
        /// Storage for the FullPath item property.
        /// </summary>
        internal const string FullPathProperty = "FullPath";

        /// <summary>
        /// Storage for the Generator item property.
        /// </summary>
        internal const string GeneratorProperty = "Generator";

        /// <summary>
        /// Storage for the LastGenOutput item property.
        /// </summary>
        internal const string LastGenOutputProperty = "LastGenOutput";

        /// <summary>
        /// Storage for the Link item property.
        /// </summary>
        internal const string LinkProperty = "Link";

        /// <summary>
        /// Storage for the SubType item property.
        /// </summary>
        internal const string SubTypeProperty = "SubType";

        /// <summary>
        /// Storage for the Visible item property.
        /// </summary>
        internal const string VisibleProperty = "Visible";
        /// <summary>
        /// Primary rule bound at construction. It is null when the catalog for the requested
        /// context is missing, and then every getter relies on the fallback rule alone.
        /// </summary>
        private IRule rule;
        
        /// <summary>
        /// Stores the context at which evaluation occurs through the properties.  Cached for use by the fallback rule.
        /// </summary>
        private string @file;
        
        /// <summary>
        /// Stores the context at which evaluation occurs through the properties.  Cached for use by the fallback rule.
        /// </summary>
        private string itemType;
        
        /// <summary>
        /// Stores the context at which evaluation occurs through the properties.  Cached for use by the fallback rule.
        /// </summary>
        private string itemName;
        
        /// <summary>
        /// The project that owns the catalogged rules.  Used to extend the catalog with a fallback rule if needed.
        /// </summary>
        private global::Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject;
        
        /// <summary>
        /// The rule catalogs with their unevaluated properties. Used to extend the catalog with a fallback rule if needed.
        /// </summary>
        private global::System.Collections.Immutable.IImmutableDictionary<string, global::Microsoft.VisualStudio.ProjectSystem.Properties.IPropertyPagesCatalog> catalogs;
        
        /// <summary>
        /// Provides lasy initialization of the fallback rule if needed.
        /// </summary>
        private IRule fallbackRule;
        
        /// <summary>
        /// Synchronization object.
        /// </summary>
        private object locker = new object();
        
        /// <summary>
        /// Initializes a new instance of the <see cref="None"/> class.
        /// </summary>
        internal None(IRule rule) {
            // This constructor does no checks and leaves configuredProject null, so an instance
            // built only from a rule can never create a fallback; its getters return null whenever
            // the rule is null or lacks the property.
            this.rule = rule;
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="None"/> class.
        /// </summary>
        internal None(global::Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject, global::System.Collections.Immutable.IImmutableDictionary<string, global::Microsoft.VisualStudio.ProjectSystem.Properties.IPropertyPagesCatalog> catalogs, string context, string file, string itemType, string itemName) : 
                this(GetRule(global::System.Collections.Immutable.ImmutableDictionary.GetValueOrDefault(catalogs, context), file, itemType, itemName)) {
            // GetRule has already run through the constructor chain before this check, so a
            // context with no catalog has produced a null rule rather than an exception; only the
            // project is mandatory, because the fallback is registered through its services.
            if ((configuredProject == null)) {
                throw new global::System.ArgumentNullException("configuredProject");
            }
            this.configuredProject = configuredProject;
            this.catalogs = catalogs;
            // The binding context is stored unchanged so a later fallback binds to exactly the
            // same file, item type and item name as the primary rule; a null file here means
            // project scope.
            this.@file = file;
            this.itemType = itemType;
            this.itemName = itemName;
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="None"/> class.
                /// </summary>
        internal None(IRule rule, global::Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject) : 
                this(rule) {
            // Unlike the catalog-based constructors, this one needs a non-null rule, because the
            // fallback's binding context is read back from it.
            if ((rule == null)) 
            {
                throw new global::System.ArgumentNullException("rule");
            }
            if ((configuredProject == null)) 
            {
                throw new global::System.ArgumentNullException("configuredProject");
            }
            this.configuredProject = configuredProject;
            this.rule = rule;
            // The fallback context is copied from the already bound rule, so both rules target the
            // same item; catalogs is not set by this path and stays null.
            this.file = this.rule.File;
            this.itemType = this.rule.ItemType;
            this.itemName = this.rule.ItemName;
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="None"/> class.
        /// </summary>
        internal None(global::Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject, global::System.Collections.Immutable.IImmutableDictionary<string, global::Microsoft.VisualStudio.ProjectSystem.Properties.IPropertyPagesCatalog> catalogs, string context, global::Microsoft.VisualStudio.ProjectSystem.Properties.IProjectPropertiesContext propertyContext) : 
                this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName) {
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="None"/> class.
        /// </summary>
        internal None(global::Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject, global::System.Collections.Immutable.IImmutableDictionary<string, global::Microsoft.VisualStudio.ProjectSystem.Properties.IPropertyPagesCatalog> catalogs) : 
                this(configuredProject, catalogs, "Project", null, null, null) {
        }
        
        /// <summary>
        /// Returns only the primary rule, which may be null; the fallback is never exposed here, so
        /// callers wanting a value should use the typed properties instead.
        /// </summary>
        public global::Microsoft.VisualStudio.ProjectSystem.Properties.IRule Rule {
            get {
                return this.rule;
            }
        }
        
        /// <summary>
        /// Lookup order: the primary rule first; if it is null, the fallback serves the whole
        /// lookup; if it exists but GetProperty returns null for this name, the fallback is asked
        /// for the same name. Example: a bound None rule that lacks {ItemType} gives null,
        /// GeneratedFallbackRule is built on first touch, and its {ItemType} property is returned.
        /// </summary>
        internal global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty ItemType {
            get {
                IRule rule = this.rule;
                rule = (rule ?? this.GeneratedFallbackRule);
                // Reached only when no primary rule was bound and no fallback could be made, as
                // for an instance created from a null rule without a project.
                if ((rule == null)) {
                    return null;
                }
                // The cast means GetProperty must yield an IEvaluatedProperty or null; any other
                // property kind would throw InvalidCastException here.
                global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(ItemTypeProperty)));
                // Reading GeneratedFallbackRule here may trigger its one-time construction, so a
                // property missing from the primary rule can cost a resource load and registration
                // on first access.
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null))) {
                    rule = this.GeneratedFallbackRule;
                    result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(ItemTypeProperty)));
                }
                return result;
            }
        }
        
        /// <summary>
        /// Same two-step lookup keyed by AutoGen; a null result means neither the primary rule nor
        /// the fallback defines that property.
        /// </summary>
        internal global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty AutoGen {
            get {
                IRule rule = this.rule;
                rule = (rule ?? this.GeneratedFallbackRule);
                if ((rule == null)) {
                    return null;
                }
                global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(AutoGenProperty)));
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null))) {
                    rule = this.GeneratedFallbackRule;
                    result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(AutoGenProperty)));
                }
                return result;
            }
        }
        
        /// <summary>
        /// The nested CopyToOutputDirectoryValues class holds the strings Never, Always and
        /// PreserveNewest that this property's evaluated value can be compared with.
        /// </summary>
        internal global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty CopyToOutputDirectory {
            get {
                IRule rule = this.rule;
                rule = (rule ?? this.GeneratedFallbackRule);
                if ((rule == null)) {
                    return null;
                }
                global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(CopyToOutputDirectoryProperty)));
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null))) {
                    rule = this.GeneratedFallbackRule;
                    result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(CopyToOutputDirectoryProperty)));
                }
                return result;
            }
        }
        
        /// <summary>
        /// The fallback is asked only when the primary lookup returns null, so a primary rule that
        /// defines CustomTool always wins, even if its value is empty.
        /// </summary>
        internal global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty CustomTool {
            get {
                IRule rule = this.rule;
                rule = (rule ?? this.GeneratedFallbackRule);
                if ((rule == null)) {
                    return null;
                }
                global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(CustomToolProperty)));
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null))) {
                    rule = this.GeneratedFallbackRule;
                    result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(CustomToolProperty)));
                }
                return result;
            }
        }
        
        /// <summary>
        /// Same resolution as CustomTool, keyed by CustomToolNamespace; the returned object is the
        /// rule's property, so its value is evaluated only when the caller reads it.
        /// </summary>
        internal global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty CustomToolNamespace {
            get {
                IRule rule = this.rule;
                rule = (rule ?? this.GeneratedFallbackRule);
                if ((rule == null)) {
                    return null;
                }
                global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(CustomToolNamespaceProperty)));
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null))) {
                    rule = this.GeneratedFallbackRule;
                    result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(CustomToolNamespaceProperty)));
                }
                return result;
            }
        }
        
        /// <summary>
        /// Two-step lookup keyed by DependentUpon; with a primary rule present and defining the
        /// name, the fallback is never built by this getter.
        /// </summary>
        internal global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty DependentUpon {
            get {
                IRule rule = this.rule;
                rule = (rule ?? this.GeneratedFallbackRule);
                if ((rule == null)) {
                    return null;
                }
                global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(DependentUponProperty)));
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null))) {
                    rule = this.GeneratedFallbackRule;
                    result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(DependentUponProperty)));
                }
                return result;
            }
        }
        
        /// <summary>
        /// Two-step lookup keyed by DesignTime; the result is a property object, not a boolean, and
        /// is null when neither rule defines it.
        /// </summary>
        internal global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty DesignTime {
            get {
                IRule rule = this.rule;
                rule = (rule ?? this.GeneratedFallbackRule);
                if ((rule == null)) {
                    return null;
                }
                global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(DesignTimeProperty)));
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null))) {
                    rule = this.GeneratedFallbackRule;
                    result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(DesignTimeProperty)));
                }
                return result;
            }
        }
        
        /// <summary>
        /// Two-step lookup keyed by DesignTimeSharedInput; behaviour on a missing primary rule
        /// matches the other getters.
        /// </summary>
        internal global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty DesignTimeSharedInput {
            get {
                IRule rule = this.rule;
                rule = (rule ?? this.GeneratedFallbackRule);
                if ((rule == null)) {
                    return null;
                }
                global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(DesignTimeSharedInputProperty)));
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null))) {
                    rule = this.GeneratedFallbackRule;
                    result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(DesignTimeSharedInputProperty)));
                }
                return result;
            }
        }
        
        /// <summary>
        /// Two-step lookup keyed by FullPath; for a project-scope binding the file is null, so what
        /// this resolves to depends on how the catalog binds a null file.
        /// </summary>
        internal global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty FullPath {
            get {
                IRule rule = this.rule;
                rule = (rule ?? this.GeneratedFallbackRule);
                if ((rule == null)) {
                    return null;
                }
                global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(FullPathProperty)));
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null))) {
                    rule = this.GeneratedFallbackRule;
                    result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(FullPathProperty)));
                }
                return result;
            }
        }
        
        /// <summary>
        /// Two-step lookup keyed by Generator; each call repeats the lookup rather than caching the
        /// property object.
        /// </summary>
        internal global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty Generator {
            get {
                IRule rule = this.rule;
                rule = (rule ?? this.GeneratedFallbackRule);
                if ((rule == null)) {
                    return null;
                }
                global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(GeneratorProperty)));
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null))) {
                    rule = this.GeneratedFallbackRule;
                    result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(GeneratorProperty)));
                }
                return result;
            }
        }
        
        /// <summary>
        /// Two-step lookup keyed by LastGenOutput; a null result is returned unchanged rather than
        /// replaced by a default.
        /// </summary>
        internal global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty LastGenOutput {
            get {
                IRule rule = this.rule;
                rule = (rule ?? this.GeneratedFallbackRule);
                if ((rule == null)) {
                    return null;
                }
                global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(LastGenOutputProperty)));
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null))) {
                    rule = this.GeneratedFallbackRule;
                    result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(LastGenOutputProperty)));
                }
                return result;
            }
        }
        
        /// <summary>
        /// Two-step lookup keyed by Link; the same cached file and item context drive both the
        /// primary and the fallback lookup.
        /// </summary>
        internal global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty Link {
            get {
                IRule rule = this.rule;
                rule = (rule ?? this.GeneratedFallbackRule);
                if ((rule == null)) {
                    return null;
                }
                global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(LinkProperty)));
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null))) {
                    rule = this.GeneratedFallbackRule;
                    result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(LinkProperty)));
                }
                return result;
            }
        }
        
        /// <summary>
        /// Two-step lookup keyed by SubType; the fallback is consulted only after the primary rule
        /// returns null for this name.
        /// </summary>
        internal global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty SubType {
            get {
                IRule rule = this.rule;
                rule = (rule ?? this.GeneratedFallbackRule);
                if ((rule == null)) {
                    return null;
                }
                global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(SubTypeProperty)));
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null))) {
                    rule = this.GeneratedFallbackRule;
                    result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(SubTypeProperty)));
                }
                return result;
            }
        }
        
        /// <summary>
        /// Two-step lookup keyed by Visible; the last getter, and like the others it never throws
        /// for a missing rule, only returns null.
        /// </summary>
        internal global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty Visible {
            get {
                IRule rule = this.rule;
                rule = (rule ?? this.GeneratedFallbackRule);
                if ((rule == null)) {
                    return null;
                }
                global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(VisibleProperty)));
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null))) {
                    rule = this.GeneratedFallbackRule;
                    result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(VisibleProperty)));
                }
                return result;
            }
        }
        
        #region CopyToOutputDirectory - Global ConstantValues from its enum property

        /// <summary>
        /// String constants for the CopyToOutputDirectory enum values, grouped so callers compare
        /// against these names instead of literals.
        /// </summary>
        internal class CopyToOutputDirectoryValues
        {
            internal const string Never = "Never";

            internal const string Always = "Always";

            internal const string PreserveNewest = "PreserveNewest";

            /// <summary>
            /// The private constructor keeps the class a holder of constants only; it cannot be
            /// instantiated from outside.
            /// </summary>
            private CopyToOutputDirectoryValues()
            {
            }
        }
        #endregion
        
        /// <summary>
        /// Lazily builds the fallback rule with double-checked locking and returns it, or null if
        /// there is no project or binding produced nothing.
        /// </summary>
        private IRule GeneratedFallbackRule {
            get {
                // The unlocked check keeps the path lock-free once the fallback exists; with no
                // project there is nothing to register the rule with, so null is returned at once.
                if (((this.fallbackRule == null)
                            && (this.configuredProject != null))) {
                    global::System.Threading.Monitor.Enter(locker);
                    try {
                        // Rechecked under the lock so two threads that both passed the outer check
                        // do not both register and bind a fallback.
                        if ((this.fallbackRule == null)) {
                            this.InitializeFallbackRule();
                        }
                    }
                    finally {
                        // Exit in finally releases the lock even if loading or registration
                        // throws; the exception then reaches the property getter and fallbackRule
                        // stays null, so a later read tries again.
                        global::System.Threading.Monitor.Exit(locker);
                    }
                }
                return this.fallbackRule;
            }
        }
        
        /// <summary>
        /// A null catalog, as when the context key has no entry in catalogs, yields a null rule
        /// instead of throwing; otherwise the catalog binds the rule named None to the given file
        /// and item.
        /// </summary>
        private static IRule GetRule(IPropertyPagesCatalog catalog, string file, string itemType, string itemName) {
            if ((catalog == null)) {
                return null;
            }
            return ((IRule)(catalog.BindToContext("None", file, itemType, itemName)));
        }
        
        /// <summary>
        /// For the project file itself null is returned so the rule binds at project scope instead
        /// of to a file path; every other context passes its File through.
        /// </summary>
        private static string GetContextFile(global::Microsoft.VisualStudio.ProjectSystem.Properties.IProjectPropertiesContext propertiesContext) {
            if (propertiesContext.IsProjectFile) {
                return null;
            }
            return propertiesContext.File;
        }
        
        /// <summary>
        /// Called from GeneratedFallbackRule while locker is held. Obtains the Rule definition from
        /// the static cache or the embedded resource, registers it with the project's additional
        /// rule definitions, then binds it from the matching memory-only catalog to the cached file
        /// and item context.
        /// </summary>
        private void InitializeFallbackRule() {
            if ((this.configuredProject == null)) {
                return;
            }
            // The static cache is filled by the first instance that parses the resource; later
            // instances skip the XAML load and go straight to registration.
            global::Microsoft.Build.Framework.XamlTypes.Rule rule = deserializedFallbackRule;
            if ((rule == null)) {
                #pragma warning disable 162
                // Declared outside the try so the finally block can dispose it whether or not
                // parsing succeeds.
                global::System.IO.Stream stream = null;
                global::System.Reflection.Assembly thisAssembly = global::System.Reflection.Assembly.GetExecutingAssembly();
                try {
                    // GetManifestResourceStream returns null, not an exception, for a resource
                    // name the assembly does not contain.
                    stream = thisAssembly.GetManifestResourceStream("XamlRuleToCode:None.xaml");
                    // XamlServices.Load parses the whole resource; the cast requires its root
                    // object to be an IProjectSchemaNode, and only its Rule schema objects are
                    // enumerated.
                    global::System.Collections.Generic.IEnumerator<object> schemaObjects = ((global::Microsoft.Build.Framework.XamlTypes.IProjectSchemaNode)(global::System.Xaml.XamlServices.Load(stream))).GetSchemaObjects(typeof(global::Microsoft.Build.Framework.XamlTypes.Rule)).GetEnumerator();
                    // The loop stops at the first match, so any later rule with the same name is
                    // ignored; if none matches, rule stays null.
                    while (((rule == null) 
                                && schemaObjects.MoveNext())) {
                        global::Microsoft.Build.Framework.XamlTypes.Rule candidateRule = ((global::Microsoft.Build.Framework.XamlTypes.Rule)(schemaObjects.Current));
                        // The name test ignores case, so a rule written as NONE or none in the
                        // resource also matches.
                        if (global::System.StringComparer.OrdinalIgnoreCase.Equals(candidateRule.Name, "None")) {
                            rule = candidateRule;
                            // The matched rule is renamed to a fixed identifier before being
                            // cached; because the bind below uses rule.Name, the fallback is
                            // looked up under that identifier rather than under None.
                            rule.Name = "1677143768f8ee39e81e6543286c2c939478044545a11cf8b3156f5c7221bd7b";
                            // Cached only on a match, so a resource without a None rule is parsed
                            // again by the next instance.
                            deserializedFallbackRule = rule;
                        }
                    }
                }
                finally {
                    // The stream is null when nothing was opened, so disposal is skipped rather
                    // than throwing.
                    if ((stream != null)) {
                        ((global::System.IDisposable)(stream)).Dispose();
                    }
                }
                #pragma warning restore 162
            }
            // The rule is registered under the context name FallbackRuleCodeGenerationContext, and
            // the memory-only catalog fetched next uses the same name; the two strings must stay
            // equal for the bind to find the rule.
            this.configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(rule, "FallbackRuleCodeGenerationContext");
            global::Microsoft.VisualStudio.ProjectSystem.Properties.IPropertyPagesCatalog catalog = this.configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
            // Binding uses the file, item type and item name cached at construction, so the
            // fallback answers for the same item as the primary rule.
            this.fallbackRule = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IRule)(catalog.BindToContext(rule.Name, @file, itemType, itemName)));
        }
    }
}
