using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Properties;
using Microsoft.VisualStudio.ProjectSystem.StandIn;

namespace nanoFramework.Tools.VisualStudio.Extension.Host
{
    /// <summary>
    /// The "open &lt;file&gt;" line: opens a project through the project system stand-in and prints the item properties
    /// read through the extension's ProjectProperties (its classes are internal, so through reflection).
    /// </summary>
    internal static class ProjectCommand
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Opens a project and prints, for each None item CopyToOutputDirectory, Link and Visible, for each
        /// EmbeddedResource CustomTool and Generator, each Folder's FullPath, and the NanoDebugger properties.
        /// </summary>
        /// <param name="projectFile">The project file.</param>
        /// <param name="extension">The extension assembly.</param>
        /// <param name="output">Where to print.</param>
        /// <returns>A task completing once printed.</returns>
        internal static async Task OpenAsync(string projectFile, Assembly extension, TextWriter output)
        {
            UnconfiguredProject project = await ProjectSystemStandIn.OpenProjectAsync(projectFile, extension);
            ConfiguredProject configuredProject = await project.GetSuggestedConfiguredProjectAsync();
            object properties = Activator.CreateInstance(
                extension.GetType("nanoFramework.Tools.VisualStudio.Extension.ProjectProperties", throwOnError: true),
                Members,
                null,
                new object[] { configuredProject },
                null);

            output.WriteLine($"[Project] Opened {project.FullPath}");
            await PrintItemsAsync(output, configuredProject, properties, "None", "CopyToOutputDirectory", "Link", "Visible");
            await PrintItemsAsync(output, configuredProject, properties, "EmbeddedResource", "CustomTool", "Generator");
            await PrintItemsAsync(output, configuredProject, properties, "Folder", "FullPath");
            await PrintAsync(output, "NanoDebugger", await InvokeAsync(properties, "GetNanoDebuggerPropertiesAsync"),
                "NanoDebuggerCommand", "NanoDebuggerCommandArguments", "NanoDebuggerWorkingDirectory", "NanoDebuggerDebuggerAttach");
        }

        private static async Task PrintItemsAsync(TextWriter output, ConfiguredProject configuredProject, object properties, string itemType, params string[] names)
        {
            foreach (IProjectItem item in await configuredProject.Services.SourceItems.GetItemsAsync(itemType))
            {
                await PrintAsync(output, $"{itemType} {item.EvaluatedInclude}", await InvokeAsync(properties, $"Get{itemType}PropertiesAsync", item.EvaluatedInclude), names);
            }
        }

        private static async Task PrintAsync(TextWriter output, string title, object rule, params string[] names)
        {
            // a rule class without a rule from the project's catalogs reads through its fallback rule
            string source = rule.GetType().GetProperty("Rule").GetValue(rule) == null ? "fallback rule" : "project rule";
            output.Write($"[Project] {title} ({source}):");
            foreach (string name in names)
            {
                IEvaluatedProperty property = (IEvaluatedProperty)rule.GetType().GetProperty(name, Members).GetValue(rule);
                output.Write($" {name}={(property == null ? "(none)" : await property.GetEvaluatedValueAtEndAsync())}");
            }

            output.WriteLine();
        }

        private static async Task<object> InvokeAsync(object target, string method, params object[] arguments)
        {
            Task task = (Task)target.GetType().GetMethod(method, Members).Invoke(target, arguments);
            await task;
            return task.GetType().GetProperty("Result").GetValue(task);
        }
    }
}
