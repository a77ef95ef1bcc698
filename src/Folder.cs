/*
 * Wraps the property rule named Folder for a configured project and exposes its Identity and
 * FullPath properties. The constructors either bind that schema from the catalog picked by a
 * context name, using a file, item type and item name, or take a rule that is already bound. When
 * no rule is bound, or the bound rule lacks a property, the getters turn to a fallback rule built
 * lazily under a lock from the embedded folder.xaml resource. The parsed rule is cached in a
 * static field, registered as an additional rule definition, and bound through a memory-only
 * catalog with the same file, item type and item name.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xaml;
using Microsoft.Build.Framework.XamlTypes;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Properties;
namespace nanoFramework.Tools.VisualStudio.Extension;

internal class Folder {
  private static Rule? deserializedFallbackRule;
  private object locker = new object();
  private IRule? rule;
  private string? @file;
  private string? itemType;
  private string? itemName;
  private ConfiguredProject? configuredProject;
  private IImmutableDictionary<string, IPropertyPagesCatalog>? catalogs;
  private IRule? fallbackRule;
  internal const string SchemaName = "Folder";
  internal const string PrimaryDataSourceItemType = "Folder";
  internal const string PrimaryDataSourceLabel = "";
  internal const string IdentityProperty = "Identity";
  internal const string FullPathProperty = "FullPath";
  /// <summary>
  /// Stores only the rule; with no configured project no fallback can be generated, so the property
  /// getters return null whenever this rule is null.
  /// </summary>
  internal Folder(IRule? rule) {
    this.rule = rule;
  }

  /// <summary>
  /// Looks up the catalog keyed by context; if none is found the rule is null and only the fallback
  /// can supply properties.
  /// </summary>
  internal Folder(ConfiguredProject? configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog>? catalogs, string context, string? @file, string? itemType, string? itemName)
    : this(GetRule(catalogs.GetValueOrDefault(context), @file, itemType, itemName)) {
    if (configuredProject == null) {
      throw new ArgumentNullException("configuredProject");
    }
    this.configuredProject = configuredProject;
    this.catalogs = catalogs;
    this.@file = @file;
    this.itemType = itemType;
    this.itemName = itemName;
  }

  /// <summary>
  /// Copies file, item type and item name from the bound rule so that a fallback rule later binds
  /// to the same item.
  /// </summary>
  internal Folder(IRule? rule, ConfiguredProject? configuredProject)
    : this(rule) {
    if (rule == null) {
      throw new ArgumentNullException("rule");
    }
    if (configuredProject == null) {
      throw new ArgumentNullException("configuredProject");
    }
    this.configuredProject = configuredProject;
    this.rule = rule;
    @file = this.rule.File;
    itemType = this.rule.ItemType;
    itemName = this.rule.ItemName;
  }

  /// <summary>
  /// For a context that is the project file, GetContextFile passes a null file, so the rule binds
  /// at project level.
  /// </summary>
  internal Folder(ConfiguredProject? configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog>? catalogs, string context, IProjectPropertiesContext propertyContext)
    : this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName) {
  }

  /// <summary>
  /// Binds at project scope: the Project catalog with no file, item type or item name.
  /// </summary>
  internal Folder(ConfiguredProject? configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs)
    : this(configuredProject, catalogs, "Project", null, null, null) {
  }

  public IRule? Rule => rule;

  internal IEvaluatedProperty? Identity {
    get {
      // Example: with rule null and a configured project, boundRule is the fallback; with rule
      // bound but returning no Identity, the lookup is repeated on the fallback.
      IRule? boundRule = rule ?? GeneratedFallbackRule;
      if (boundRule == null) {
        return null;
      }
      IEvaluatedProperty? evaluatedProperty = (IEvaluatedProperty)boundRule.GetProperty(IdentityProperty);
      if (evaluatedProperty == null && GeneratedFallbackRule != null) {
        boundRule = GeneratedFallbackRule;
        evaluatedProperty = (IEvaluatedProperty)boundRule.GetProperty(IdentityProperty);
      }
      return evaluatedProperty;
    }
  }

  internal IEvaluatedProperty? FullPath {
    get {
      IRule? boundRule = rule ?? GeneratedFallbackRule;
      if (boundRule == null) {
        return null;
      }
      IEvaluatedProperty? evaluatedProperty = (IEvaluatedProperty)boundRule.GetProperty(FullPathProperty);
      if (evaluatedProperty == null && GeneratedFallbackRule != null) {
        boundRule = GeneratedFallbackRule;
        evaluatedProperty = (IEvaluatedProperty)boundRule.GetProperty(FullPathProperty);
      }
      return evaluatedProperty;
    }
  }

  /// <summary>
  /// The outer test skips the lock once the rule exists; the inner test stops a second thread that
  /// waited on the lock from running InitializeFallbackRule again.
  /// </summary>
  private IRule? GeneratedFallbackRule {
    get {
      if (fallbackRule == null && configuredProject != null) {
        Monitor.Enter(locker);
        try {
          if (fallbackRule == null) {
            InitializeFallbackRule();
          }
        }
        finally {
          Monitor.Exit(locker);
        }
      }
      return fallbackRule;
    }
  }
  /// <summary>
  /// A missing catalog yields null rather than a bound rule.
  /// </summary>
  private static IRule? GetRule(IPropertyPagesCatalog? catalog, string? @file, string? itemType, string? itemName) {
    if (catalog == null) {
      return null;
    }
    return catalog.BindToContext(SchemaName, @file, itemType, itemName);
  }

  private static string? GetContextFile(IProjectPropertiesContext propertiesContext) {
    if (propertiesContext.IsProjectFile) {
      return null;
    }
    return propertiesContext.File;
  }

  private void InitializeFallbackRule() {
    if (configuredProject == null) {
      return;
    }
    // The cache is static, so once a matching rule has been found, later instances skip reading
    // and parsing the resource; registration and binding still run for each instance.
    Rule rule = deserializedFallbackRule;
    if (rule == null) {
      Stream stream = null;
      Assembly executingAssembly = Assembly.GetExecutingAssembly();
      try {
        stream = executingAssembly.GetManifestResourceStream("XamlRuleToCode:folder.xaml");
        IProjectSchemaNode schemaNode = (IProjectSchemaNode)XamlServices.Load(stream);
        var enumerator = schemaNode.GetSchemaObjects(typeof(Rule)).GetEnumerator();
        // Takes the first Rule whose name equals Folder, ignoring case, and skips any rule with
        // another name.
        while (rule == null && enumerator.MoveNext()) {
          Rule candidate = (Rule)enumerator.Current;
          if (System.StringComparer.OrdinalIgnoreCase.Equals(candidate.Name, SchemaName)) {
            rule = candidate;
            // The rule is renamed before it is cached, and this new name is the one BindToContext
            // uses at the end of the method.
            rule.Name = "b92a59553b74ecbb53a0e0d1936a4809657c55f9bcb077c47a017b552886c378";
            deserializedFallbackRule = rule;
          }
        }
      }
      finally {
        if (stream != null) {
          stream.Dispose();
        }
      }
    }
    // Registration under this context name comes before the memory-only catalog for the same name
    // is fetched and the rule is bound by its name.
    configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(rule, "FallbackRuleCodeGenerationContext");
    IPropertyPagesCatalog memoryOnlyCatalog = configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
    fallbackRule = memoryOnlyCatalog.BindToContext(rule.Name, @file, itemType, itemName);
  }
}
