// Stand-in for Visual Studio itself, the program that hosts the extension: it loads the extension's packages and
// VisualStudio.Extensibility contributions, runs commands, keeps the open windows, dialogs, prompts and info bars,
// and writes what Visual Studio shows to Out, one prefixed line per item. The facade the host and the tests use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Extensibility;
using Microsoft.VisualStudio.Extensibility.Commands;
using Microsoft.VisualStudio.Extensibility.ToolWindows;
using Microsoft.VisualStudio.Extensibility.UI;
using Microsoft.VisualStudio.RpcContracts.Notifications;
using Microsoft.VisualStudio.RpcContracts.RemoteUI;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;

namespace Microsoft.VisualStudio.Shell.StandIn
{
    /// <summary>
    /// Visual Studio, as the host program and the tests drive it.
    /// </summary>
    public static class VisualStudioStandIn
    {
        private static readonly Type[] s_shellServiceNames = { typeof(SVsShell), typeof(SVsUIShell), typeof(SVsOutputWindow), typeof(SVsStatusbar), typeof(SVsInfoBarUIFactory) };
        private static readonly object s_lock = new object();
        private static readonly object s_outLock = new object();
        private static readonly List<Assembly> s_extensions = new List<Assembly>();
        private static readonly Dictionary<Guid, Type> s_packageTypes = new Dictionary<Guid, Type>();
        private static readonly Dictionary<Guid, Task<Package>> s_packages = new Dictionary<Guid, Task<Package>>();
        private static readonly Dictionary<Type, AsyncLazy<object>> s_services = new Dictionary<Type, AsyncLazy<object>>();
        private static readonly Dictionary<string, (Command Command, string Text)> s_commands = new Dictionary<string, (Command, string)>();
        private static readonly Dictionary<Type, Task<StandInWindow>> s_toolWindows = new Dictionary<Type, Task<StandInWindow>>();
        private static readonly List<IDisposable> s_created = new List<IDisposable>();
        private static readonly List<object> s_open = new List<object>();
        private static readonly VisualStudioServices s_shell = new VisualStudioServices();
        private static TaskCompletionSource<bool> s_opened = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private static int s_linesWritten;

        /// <summary>Gets or sets where everything Visual Studio shows is written (default: the console).</summary>
        public static TextWriter Out { get; set; } = Console.Out;

        /// <summary>Gets the number of lines written to Out so far.</summary>
        public static int LinesWritten => Volatile.Read(ref s_linesWritten);

        /// <summary>Gets a task that completes when the next window, dialog, prompt or info bar opens.</summary>
        public static Task Opened => Volatile.Read(ref s_opened).Task;

        /// <summary>Gets the commands: "name: display name (menu)".</summary>
        public static IReadOnlyList<string> Commands
        {
            get
            {
                lock (s_lock)
                {
                    return s_commands.Select(c => $"{c.Key}: {c.Value.Text}").ToList();
                }
            }
        }

        /// <summary>Gets the open tool windows, dialogs and options pages, the top one last.</summary>
        public static IReadOnlyList<StandInWindow> Windows => OpenItems<StandInWindow>();

        /// <summary>Gets the top open window, dialog or options page, or null.</summary>
        public static StandInWindow TopWindow => Windows.LastOrDefault();

        /// <summary>Gets the latest prompt waiting for an answer, or null.</summary>
        public static StandInPrompt Prompt => OpenItems<StandInPrompt>().LastOrDefault();

        /// <summary>Gets the info bars of the main window.</summary>
        public static IReadOnlyList<StandInInfoBar> InfoBars => OpenItems<StandInInfoBar>();

        /// <summary>
        /// Loads an extension assembly: its packages (by [Guid]), its Extension entry point (which must ask for
        /// in-process hosting) and its [VisualStudioContribution] commands, whose %key% display names are read from
        /// .vsextension/string-resources.json beside the assembly. Loading it again does nothing.
        /// </summary>
        public static void LoadExtension(Assembly extension)
        {
            lock (s_lock)
            {
                if (s_extensions.Contains(extension))
                {
                    return;
                }
            }

            Type[] types = LoadableTypes(extension).ToArray();
            Type entry = types.FirstOrDefault(Is<Extension>);
            if (entry != null && ((Extension)Activator.CreateInstance(entry, true)).ExtensionConfiguration?.RequiresInProcessHosting != true)
            {
                throw new NotSupportedException($"{entry.Name} asks for out-of-process hosting, which needs Visual Studio: set RequiresInProcessHosting.");
            }

            VisualStudioExtensibility extensibility = new VisualStudioExtensibility();
            lock (s_lock)
            {
                s_extensions.Add(extension);
                foreach (Type type in types)
                {
                    if (Is<Package>(type) && type.IsDefined(typeof(GuidAttribute), false))
                    {
                        s_packageTypes[type.GUID] = type;
                    }
                    else if (Is<Command>(type) && type.IsDefined(typeof(VisualStudioContributionAttribute), false))
                    {
                        if (entry == null)
                        {
                            throw new InvalidOperationException($"{extension.GetName().Name} has commands but no Extension entry point.");
                        }

                        Command command = (Command)Activator.CreateInstance(type, true);
                        command.Extensibility = extensibility;
                        CommandConfiguration configuration = command.CommandConfiguration;
                        string menus = string.Join(", ", configuration.Placements?.Select(p => p.ToString()) ?? Enumerable.Empty<string>());
                        s_commands[type.Name] = (command, $"{DisplayName(configuration.DisplayName, extension)} ({menus})");
                    }
                }
            }
        }

        /// <summary>Runs a command contribution by its type name, as its menu item does.</summary>
        public static Task RunCommandAsync(string name)
        {
            Command command;
            lock (s_lock)
            {
                command = s_commands.TryGetValue(name, out (Command Command, string Text) entry)
                    ? entry.Command
                    : throw new ArgumentException($"There is no command {name}.", nameof(name));
            }

            return Task.Run(() => command.ExecuteCommandAsync(new ClientContext(), CancellationToken.None));
        }

        /// <summary>Loads the package with the given Guid once: creates it and runs its InitializeAsync.</summary>
        public static Task<Package> LoadPackageAsync(Guid packageGuid)
        {
            lock (s_lock)
            {
                if (!s_packages.TryGetValue(packageGuid, out Task<Package> package))
                {
                    Type type = s_packageTypes.TryGetValue(packageGuid, out Type t) ? t : throw new ArgumentException($"There is no package {packageGuid}.");
                    s_packages[packageGuid] = package = Task.Run(async () =>
                    {
                        Package created = (Package)Activator.CreateInstance(type);
                        Created(created);
                        if (created is AsyncPackage asyncPackage)
                        {
                            await asyncPackage.InitializeAsync();
                        }

                        return created;
                    });
                }

                return package;
            }
        }

        /// <summary>Opens an options page by its type name, loading the package of its assembly.</summary>
        public static async Task ShowOptionPageAsync(string pageTypeName)
        {
            Type pageType;
            Type packageType;
            lock (s_lock)
            {
                pageType = s_extensions.SelectMany(LoadableTypes).FirstOrDefault(t => t.Name == pageTypeName && Is<DialogPage>(t))
                    ?? throw new ArgumentException($"There is no options page {pageTypeName}.", nameof(pageTypeName));
                packageType = s_packageTypes.Values.First(t => t.Assembly == pageType.Assembly);
            }

            Package package = await LoadPackageAsync(packageType.GUID);
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            package.ShowOptionPage(pageType);
        }

        /// <summary>Waits until <paramref name="probe"/> gives something, checking every 20 ms.</summary>
        /// <exception cref="TimeoutException">Nothing came in time.</exception>
        public static async Task<T> WaitForAsync<T>(Func<T> probe, int timeoutMilliseconds = 10000)
            where T : class
        {
            Stopwatch watch = Stopwatch.StartNew();
            T result;
            while ((result = probe()) == null)
            {
                if (watch.ElapsedMilliseconds > timeoutMilliseconds)
                {
                    throw new TimeoutException("What was waited for didn't come.");
                }

                await Task.Delay(20);
            }

            return result;
        }

        /// <summary>Closes Visual Studio: releases the tool windows and the packages.</summary>
        public static void Shutdown()
        {
            IDisposable[] created;
            lock (s_lock)
            {
                created = s_created.ToArray();
                s_created.Clear();
            }

            for (int i = created.Length - 1; i >= 0; i--)
            {
                created[i].Dispose();
            }
        }

        /// <summary>
        /// Describes a data context as the remote UI shows it: each [DataMember] with its value, AsyncCommand members
        /// with CanExecute, lists with each item's index and text (and the data members of the items).
        /// </summary>
        public static string Describe(object dataContext)
        {
            List<string> lines = new List<string>();
            DescribeMembers(dataContext, string.Empty, lines, expandItems: true);
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>Describes the browsable properties of an object, as the Properties window shows them.</summary>
        internal static void DescribeProperties(object component, string indent, List<string> lines, bool byCategory)
        {
            IEnumerable<PropertyDescriptor> properties = TypeDescriptor.GetProperties(component, new Attribute[] { BrowsableAttribute.Yes })
                .Cast<PropertyDescriptor>()
                .OrderBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase);
            foreach (IGrouping<string, PropertyDescriptor> category in properties.GroupBy(p => byCategory ? p.Category : null).OrderBy(g => g.Key))
            {
                string inner = byCategory ? indent + "  " : indent;
                if (byCategory)
                {
                    lines.Add(indent + category.Key);
                }

                foreach (PropertyDescriptor property in category)
                {
                    object value = property.GetValue(component);
                    string name = property.DisplayName == property.Name ? property.Name : $"{property.Name} ({property.DisplayName})";
                    lines.Add($"{inner}{name}: {Text(value)}");
                    if (value != null && property.Converter.GetPropertiesSupported())
                    {
                        DescribeProperties(value, inner + "  ", lines, byCategory: false);
                    }
                }
            }
        }

        /// <summary>Writes text to Out, each line prefixed.</summary>
        internal static void Write(string prefix, string text) => Write(prefix, text.Split('\n').Select(l => l.TrimEnd('\r')));

        /// <summary>Writes lines to Out, each prefixed, together.</summary>
        internal static void Write(string prefix, IEnumerable<string> lines)
        {
            lock (s_outLock)
            {
                foreach (string line in lines)
                {
                    Out.WriteLine(prefix + line);
                    s_linesWritten++;
                }

                Out.Flush();
            }
        }

        /// <summary>Gets a global service: a shell service or a promoted service of a package.</summary>
        internal static object GetService(Type serviceType) => ThreadHelper.JoinableTaskFactory.Run(() => GetServiceAsync(serviceType));

        /// <summary>Gets a global service, creating a package's service the first time.</summary>
        internal static Task<object> GetServiceAsync(Type serviceType)
        {
            AsyncLazy<object> service;
            lock (s_lock)
            {
                s_services.TryGetValue(serviceType, out service);
            }

            return service?.GetValueAsync() ?? Task.FromResult<object>(s_shellServiceNames.Contains(serviceType) ? s_shell : null);
        }

        /// <summary>Offers a package's service to everyone (promoted).</summary>
        internal static void AddService(Type serviceType, AsyncLazy<object> service)
        {
            lock (s_lock)
            {
                s_services.Add(serviceType, service);
            }
        }

        /// <summary>Shows a tool window, created the first time.</summary>
        internal static async Task ShowToolWindowAsync(Type toolWindowType, VisualStudioExtensibility extensibility, CancellationToken cancellationToken)
        {
            Task<StandInWindow> window;
            lock (s_lock)
            {
                if (!s_toolWindows.TryGetValue(toolWindowType, out window))
                {
                    s_toolWindows[toolWindowType] = window = CreateToolWindowAsync(toolWindowType, extensibility, cancellationToken);
                }
            }

            (await window).Show();
        }

        /// <summary>Shows a dialog until it is closed by the user or the close token.</summary>
        internal static async Task<DialogResult> ShowDialogAsync(IRemoteUserControl content, string title, DialogOption options, CancellationToken closeToken)
        {
            RemoteUserControl control = (RemoteUserControl)content;
            control.LoadXaml();
            await control.ControlLoadedAsync(CancellationToken.None);
            StandInWindow window = new StandInWindow("Dialog", title, control.DataContext, control, options.Buttons);
            Open(window);
            using (closeToken.Register(() => window.Close(DialogResult.None)))
            {
                return await window.Result;
            }
        }

        /// <summary>Shows a prompt until it is answered, dismissed or cancelled.</summary>
        internal static async Task<object> ShowPromptAsync(StandInPrompt prompt, CancellationToken cancellationToken)
        {
            Open(prompt);
            using (cancellationToken.Register(prompt.Cancel))
            {
                return await prompt.Result;
            }
        }

        /// <summary>Opens an options page, with the settings loaded.</summary>
        internal static void ShowOptionPage(DialogPage page)
        {
            StandInWindow open = Windows.FirstOrDefault(w => w.DataContext == page);
            if (open != null)
            {
                open.Show();
                return;
            }

            page.LoadSettingsFromStorage();
            Open(new StandInWindow("Options", page.GetType().Name, page));
        }

        /// <summary>Opens a window, prompt or info bar: it is written to Out and Opened completes.</summary>
        internal static void Open(object item)
        {
            lock (s_lock)
            {
                s_open.Add(item);
            }

            switch (item)
            {
                case StandInWindow window:
                    window.Show();
                    break;
                case StandInPrompt prompt:
                    Write("[Prompt] ", prompt.Lines());
                    break;
                case StandInInfoBar infoBar:
                    Write("[Info bar] ", infoBar.Lines());
                    break;
            }

            TaskCompletionSource<bool> opened;
            lock (s_lock)
            {
                opened = s_opened;
                s_opened = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            opened.SetResult(true);
        }

        /// <summary>Removes an open window, prompt or info bar; false when it wasn't open.</summary>
        internal static bool Remove(object item)
        {
            lock (s_lock)
            {
                return s_open.Remove(item);
            }
        }

        private static async Task<StandInWindow> CreateToolWindowAsync(Type toolWindowType, VisualStudioExtensibility extensibility, CancellationToken cancellationToken)
        {
            if (!toolWindowType.IsDefined(typeof(VisualStudioContributionAttribute), false))
            {
                throw new InvalidOperationException($"{toolWindowType.Name} isn't a [VisualStudioContribution].");
            }

            ToolWindow toolWindow = (ToolWindow)Activator.CreateInstance(toolWindowType, true);
            toolWindow.Extensibility = extensibility;
            Created(toolWindow);
            RemoteUserControl control = (RemoteUserControl)await toolWindow.GetContentAsync(cancellationToken);
            control.LoadXaml();
            s_shell.AddFrame(toolWindow.Title, toolWindowType.GUID);
            StandInWindow window = new StandInWindow("Tool window", toolWindow.Title, control.DataContext);
            lock (s_lock)
            {
                s_open.Add(window);
            }

            await control.ControlLoadedAsync(cancellationToken);
            return window;
        }

        private static IReadOnlyList<T> OpenItems<T>()
        {
            lock (s_lock)
            {
                return s_open.OfType<T>().ToList();
            }
        }

        private static void Created(IDisposable item)
        {
            lock (s_lock)
            {
                s_created.Add(item);
            }
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // the WPF types (the Help dialog) don't load where there is no WPF
                return ex.Types.Where(t => t != null);
            }
        }

        /// <summary>Tells whether the type is a concrete T; false for the types that don't load (WPF where there is none).</summary>
        private static bool Is<T>(Type type)
        {
            try
            {
                return typeof(T).IsAssignableFrom(type) && !type.IsAbstract;
            }
            catch (TypeLoadException)
            {
                return false;
            }
        }

        private static void DescribeMembers(object value, string indent, List<string> lines, bool expandItems)
        {
            foreach (MemberInfo member in value.GetType().GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(m => (m is PropertyInfo || m is FieldInfo) && m.IsDefined(typeof(DataMemberAttribute), true)))
            {
                object memberValue = member is PropertyInfo property ? property.GetValue(value) : ((FieldInfo)member).GetValue(value);
                switch (memberValue)
                {
                    case AsyncCommand command:
                        lines.Add($"{indent}{member.Name}: command, CanExecute {command.CanExecute}");
                        break;
                    case IList list:
                        List<object> items = list.Cast<object>().ToList();
                        lines.Add($"{indent}{member.Name}: {items.Count} items");
                        for (int i = 0; i < items.Count; i++)
                        {
                            lines.Add($"{indent}  [{i}] {Text(items[i])}");
                            if (expandItems && items[i] != null)
                            {
                                DescribeMembers(items[i], indent + "      ", lines, expandItems: false);
                            }
                        }

                        break;
                    default:
                        lines.Add($"{indent}{member.Name}: {Text(memberValue)}");
                        break;
                }
            }
        }

        private static string Text(object value) => value == null ? "(none)" : value.ToString().Replace("\r\n", " | ").Replace("\n", " | ");

        /// <summary>Resolves a %key% display name from .vsextension/string-resources.json beside the assembly.</summary>
        private static string DisplayName(string displayName, Assembly extension)
        {
            Match key = Regex.Match(displayName, "^%(.+)%$");
            if (!key.Success)
            {
                return displayName;
            }

            string file = Path.Combine(Path.GetDirectoryName(new Uri(extension.CodeBase).LocalPath), ".vsextension", "string-resources.json");
            const string String = @"""(?:[^""\\]|\\.)*""";
            const string Pair = @"(?<k>" + String + @")\s*:\s*(?<v>" + String + @")\s*";
            Match json = Regex.Match(File.ReadAllText(file), @"^\s*\{\s*(?:" + Pair + @"(?:,\s*" + Pair + @")*)?\}\s*$");
            if (!json.Success)
            {
                throw new FormatException($"{file} isn't a flat JSON object of strings.");
            }

            for (int i = 0; i < json.Groups["k"].Captures.Count; i++)
            {
                if (Unquote(json.Groups["k"].Captures[i].Value) == key.Groups[1].Value)
                {
                    return Unquote(json.Groups["v"].Captures[i].Value);
                }
            }

            throw new InvalidOperationException($"{file} has no {key.Groups[1].Value}.");
        }

        private static string Unquote(string json) => Regex.Unescape(json.Substring(1, json.Length - 2));

        private sealed class ClientContext : IClientContext
        {
        }
    }
}
