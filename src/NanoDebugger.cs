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
    /// Optional DebugEngine properties associated with a project debug profile.
    /// </summary>
    internal class NanoDebugger {
        
        /// <summary>
        /// Holds the deserialized version of the <see cref="Rule"/> this type was generated from.
        /// </summary>
        private static Microsoft.Build.Framework.XamlTypes.Rule deserializedFallbackRule;
        
        /// <summary>
        /// The schema name of the rule from which properties are accessed.
        /// </summary>
        #pragma warning disable 169
        internal const string SchemaName = "NanoDebugger";
        #pragma warning restore 169
        
        /// <summary>
        /// The name of the data source for the primary rule associated with this type at the unconfigured project scope.
        /// </summary>
        #pragma warning disable 414
        internal const string PrimaryDataSourceItemType = null;
        #pragma warning restore 414
        
        /// <summary>
        /// The value found on the context attribute of a data source element that indicates billind to the first given item type.
        /// </summary>
        #pragma warning disable 414
        internal const string PrimaryDataSourceLabel = "";
        #pragma warning restore 414

        /// <summary>
        /// Storage for the debugger command.
        /// </summary>
        internal const string NanoDebuggerCommandProperty = "NanoDebuggerCommand";
        
        /// <summary>
        /// Storage for the debugger command arguments.
        /// </summary>
        internal const string NanoDebuggerCommandArgumentsProperty = "NanoDebuggerCommandArguments";
        
        /// <summary>
        /// Storage for the debugger working directory.
        /// </summary>
        internal const string NanoDebuggerWorkingDirectoryProperty = "NanoDebuggerWorkingDirectory";
        
        /// <summary>
        /// Storage for the attach to debugger flag.
        /// </summary>
        internal const string NanoDebuggerDebuggerAttachProperty = "NanoDebuggerDebuggerAttach";
        /// <summary>
        /// Null when the catalog had no rule for the context; the property getters then depend on
        /// the fallback.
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
        /// Initializes a new instance of the <see cref="NanoDebugger"/> class.
        /// </summary>
        internal NanoDebugger(IRule rule) {

            // No project is kept on this path, so GeneratedFallbackRule always returns null for
            // instances built this way.
            this.rule = rule;
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="NanoDebugger"/> class.
        /// </summary>
        internal NanoDebugger(global::Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject, global::System.Collections.Immutable.IImmutableDictionary<string, global::Microsoft.VisualStudio.ProjectSystem.Properties.IPropertyPagesCatalog> catalogs, string context, string file, string itemType, string itemName) : 
                this(GetRule(global::System.Collections.Immutable.ImmutableDictionary.GetValueOrDefault(catalogs, context), file, itemType, itemName)) {
            // GetRule returns null when the catalogs have no entry for the context, so the primary
            // rule may be null here. Only the project is required, because the fallback rule is
            // built from it.
            if ((configuredProject == null)) {
                throw new global::System.ArgumentNullException("configuredProject");
            }

            // These values are kept so InitializeFallbackRule can bind the fallback to the same
            // context later.
            this.configuredProject = configuredProject;
            this.catalogs = catalogs;
            this.@file = file;
            this.itemType = itemType;
            this.itemName = itemName;
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="NanoDebugger"/> class.
                /// </summary>
        internal NanoDebugger(IRule rule, global::Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject) : 
                this(rule) {
            if ((rule == null)) {
                throw new global::System.ArgumentNullException("rule");
            }
            if ((configuredProject == null)) {
                throw new global::System.ArgumentNullException("configuredProject");
            }

            this.configuredProject = configuredProject;

            this.rule = rule;
            // Takes the binding context from the rule itself, so a fallback would bind to the same
            // file and item.
            this.file = this.rule.File;
            this.itemType = this.rule.ItemType;
            this.itemName = this.rule.ItemName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NanoDebugger"/> class.
        /// </summary>
        internal NanoDebugger(global::Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject, global::System.Collections.Immutable.IImmutableDictionary<string, global::Microsoft.VisualStudio.ProjectSystem.Properties.IPropertyPagesCatalog> catalogs, string context, global::Microsoft.VisualStudio.ProjectSystem.Properties.IProjectPropertiesContext propertyContext) : 
                this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NanoDebugger"/> class.
        /// </summary>
        internal NanoDebugger(global::Microsoft.VisualStudio.ProjectSystem.ConfiguredProject configuredProject, global::System.Collections.Immutable.IImmutableDictionary<string, global::Microsoft.VisualStudio.ProjectSystem.Properties.IPropertyPagesCatalog> catalogs) : 
                this(configuredProject, catalogs, "Project", null, null, null) {
        }
        
        /// <summary>
        /// Exposes only the primary rule, never the fallback.
        /// </summary>
        public global::Microsoft.VisualStudio.ProjectSystem.Properties.IRule Rule {
            get {
                return this.rule;
            }
        }
        
        internal global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty NanoDebuggerCommand {
            get {
                IRule rule = this.rule;
                rule = (rule ?? this.GeneratedFallbackRule);
                if ((rule == null)) {
                    return null;
                }
                // Reads from the primary rule when there is one. If that rule lacks the property,
                // the fallback is asked next. Returns null when neither rule can supply it.
                global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(NanoDebuggerCommandProperty)));
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null))) {
                    rule = this.GeneratedFallbackRule;
                    result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(NanoDebuggerCommandProperty)));
                }
                return result;
            }
        }
        
        /// <summary>
        /// Same lookup order as NanoDebuggerCommand: primary rule first, then the fallback.
        /// </summary>
        internal global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty NanoDebuggerCommandArguments {
            get {
                IRule rule = this.rule;
                rule = (rule ?? this.GeneratedFallbackRule);
                if ((rule == null)) {
                    return null;
                }
                global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(NanoDebuggerCommandArgumentsProperty)));
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null))) {
                    rule = this.GeneratedFallbackRule;
                    result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(NanoDebuggerCommandArgumentsProperty)));
                }
                return result;
            }
        }
        
        /// <summary>
        /// Same lookup order as NanoDebuggerCommand: primary rule first, then the fallback.
        /// </summary>
        internal global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty NanoDebuggerWorkingDirectory {
            get {
                IRule rule = this.rule;
                rule = (rule ?? this.GeneratedFallbackRule);
                if ((rule == null)) {
                    return null;
                }
                global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(NanoDebuggerWorkingDirectoryProperty)));
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null))) {
                    rule = this.GeneratedFallbackRule;
                    result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(NanoDebuggerWorkingDirectoryProperty)));
                }
                return result;
            }
        }
        
        /// <summary>
        /// Same lookup order as NanoDebuggerCommand: primary rule first, then the fallback.
        /// </summary>
        internal global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty NanoDebuggerDebuggerAttach {
            get {
                IRule rule = this.rule;
                rule = (rule ?? this.GeneratedFallbackRule);
                if ((rule == null)) {
                    return null;
                }
                global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(NanoDebuggerDebuggerAttachProperty)));
                if (((result == null) 
                            && (this.GeneratedFallbackRule != null))) {
                    rule = this.GeneratedFallbackRule;
                    result = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IEvaluatedProperty)(rule.GetProperty(NanoDebuggerDebuggerAttachProperty)));
                }
                return result;
            }
        }

        private IRule GeneratedFallbackRule {
            get {
                // The outer check skips the lock once the fallback exists. The inner check stops a
                // second thread that was waiting on the lock from building it again. Without a
                // project there is no fallback, and this returns null.
                if (((this.fallbackRule == null)
                            && (this.configuredProject != null))) {
                    global::System.Threading.Monitor.Enter(locker);
                    try {
                        if ((this.fallbackRule == null)) {
                            this.InitializeFallbackRule();
                        }
                    }
                    finally {
                        global::System.Threading.Monitor.Exit(locker);
                    }
                }
                return this.fallbackRule;
            }
        }
        
        private static IRule GetRule(IPropertyPagesCatalog catalog, string file, string itemType, string itemName) {
            if ((catalog == null)) {
                return null;
            }
            // The schema name here must equal SchemaName for the catalog to find the rule.
            return ((IRule)(catalog.BindToContext("NanoDebugger", file, itemType, itemName)));
        }
        
        private static string GetContextFile(global::Microsoft.VisualStudio.ProjectSystem.Properties.IProjectPropertiesContext propertiesContext) {
            // The project file is passed as a null file, the same form the "Project" constructor
            // uses.
            if (propertiesContext.IsProjectFile) {
                return null;
            }
            return propertiesContext.File;
        }

        private void InitializeFallbackRule() {
            if ((this.configuredProject == null)) {
                return;
            }
            // Reuses a rule that an earlier instance has already deserialized.
            global::Microsoft.Build.Framework.XamlTypes.Rule rule = deserializedFallbackRule;
            if ((rule == null)) {
                #pragma warning disable 162
                global::System.IO.Stream stream = null;
                global::System.Reflection.Assembly thisAssembly = global::System.Reflection.Assembly.GetExecutingAssembly();
                try {
                    // The embedded XAML is read from the assembly that holds this type.
                    stream = thisAssembly.GetManifestResourceStream("XamlRuleToCode:NanoDebugger.xaml");
                    global::System.Collections.Generic.IEnumerator<object> schemaObjects = ((global::Microsoft.Build.Framework.XamlTypes.IProjectSchemaNode)(global::System.Xaml.XamlServices.Load(stream))).GetSchemaObjects(typeof(global::Microsoft.Build.Framework.XamlTypes.Rule)).GetEnumerator();
                    // Stops at the first rule whose name matches "NanoDebugger" ignoring case; any
                    // later match is never looked at. If none matches, rule stays null.
                    while (((rule == null) 
                                && schemaObjects.MoveNext())) {
                        global::Microsoft.Build.Framework.XamlTypes.Rule candidateRule = ((global::Microsoft.Build.Framework.XamlTypes.Rule)(schemaObjects.Current));
                        if (global::System.StringComparer.OrdinalIgnoreCase.Equals(candidateRule.Name, "NanoDebugger")) {
                            rule = candidateRule;
                            rule.Name = "4a89a37f6a4e55aa5867e851c2bf9c46af32f6a1e5bdfdadff0f2dd8ee2425f8";
                            // Stored in a static field, so later instances reuse this deserialized
                            // rule and skip reading the embedded resource again.
                            deserializedFallbackRule = rule;
                        }
                    }
                }
                finally {
                    // Runs even when loading or parsing the resource throws, so the stream is
                    // always released.
                    if ((stream != null)) {
                        ((global::System.IDisposable)(stream)).Dispose();
                    }
                }
                #pragma warning restore 162
            }
            // The definition is added under "FallbackRuleCodeGenerationContext", and the
            // memory-only catalog is then fetched with that same string. Changing one without the
            // other leaves the catalog without this rule.
            this.configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(rule, "FallbackRuleCodeGenerationContext");
            global::Microsoft.VisualStudio.ProjectSystem.Properties.IPropertyPagesCatalog catalog = this.configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
            // Binds with the file, item type and item name cached by the constructor, so the
            // fallback reads from the same scope the primary rule was asked for.
            this.fallbackRule = ((global::Microsoft.VisualStudio.ProjectSystem.Properties.IRule)(catalog.BindToContext(rule.Name, @file, itemType, itemName)));
        }
    }
}
