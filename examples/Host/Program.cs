using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Extensibility.UI;
using Microsoft.VisualStudio.Shell.StandIn;

namespace nanoFramework.Tools.VisualStudio.Extension.Host
{
    /// <summary>
    /// The start: does Visual Studio's part and no more. It loads the extension as Visual Studio does, then reads
    /// lines (typed, or piped from a script) that do what a user does in Visual Studio.
    /// </summary>
    internal static class Program
    {
        private const string Usage = "Lines: run <Command> | show | set <path> <value|@path> | exec <path> [argument|@path] | answer <index>|dismiss | infobar <index>|close | options <Page> | apply | close | open <project file> | quit";
        private const int LongestWaitMilliseconds = 60000;
        /// <summary>
        /// Group 1 is the member name and group 2 the optional index: "WifiProfiles[1]" gives
        /// "WifiProfiles" and "1", while "Ssid" leaves group 2 unsuccessful.
        /// </summary>
        private static readonly Regex s_segment = new Regex(@"^(\w+)(?:\[(\d+)\])?$");
        private static Assembly s_extension;

        private static void Main()
        {
            string devices = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.xml");
            // A value already in the environment wins over the file; the device scans read this
            // variable.
            if (Environment.GetEnvironmentVariable("NANOFRAMEWORK_DEVICES") == null && File.Exists(devices))
            {
                Environment.SetEnvironmentVariable("NANOFRAMEWORK_DEVICES", devices);
            }

            s_extension = Assembly.Load("nanoFramework.Tools.VisualStudio.Extension");
            VisualStudioStandIn.LoadExtension(s_extension);
            Console.WriteLine($"Visual Studio stand-in: loaded {s_extension.GetName().Name} {s_extension.GetName().Version}");
            foreach (string command in VisualStudioStandIn.Commands)
            {
                Console.WriteLine($"Command {command}");
            }

            Console.WriteLine(Usage);

            string line;
            // Null from ReadLine, at the end of piped input, ends the loop; lines are trimmed
            // before the "quit" comparison.
            while ((line = Console.ReadLine()?.Trim()) != null && line != "quit")
            {
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                Console.WriteLine($"> {line}");
                // Taken before the line runs, so the wait below also ends if this task completes
                // while the line's own task is still pending.
                Task opened = VisualStudioStandIn.Opened;
                try
                {
                    Task task = Execute(line);
                    // WaitAny doesn't throw for a faulted task, so faults are printed by this
                    // continuation; exceptions thrown synchronously by Execute reach the catch
                    // instead.
                    _ = task.ContinueWith(t => Console.WriteLine($"error: {t.Exception.InnerException.Message}"), TaskContinuationOptions.OnlyOnFaulted);
                    if (Task.WaitAny(new[] { task, opened }, LongestWaitMilliseconds) < 0)
                    {
                        Console.WriteLine("(still running)");
                    }
                }
                catch (Exception ex)
                {
                    // PropertyInfo.SetValue and MethodInfo.Invoke wrap a member's exception in
                    // TargetInvocationException, so the inner message is printed.
                    Console.WriteLine($"error: {(ex is TargetInvocationException ? ex.InnerException : ex).Message}");
                }

                // let the background output settle
                for (int i = 0, written = -1; i < 20 && written != VisualStudioStandIn.LinesWritten; i++)
                {
                    // Polls every 300 ms and stops once the count is unchanged across one sleep,
                    // after at most 20 rounds (about 6 s); since written starts at -1, there is at
                    // least one sleep.
                    written = VisualStudioStandIn.LinesWritten;
                    Thread.Sleep(300);
                }
            }

            VisualStudioStandIn.Shutdown();
        }

        private static Task Execute(string line)
        {
            // Example: "set Items[0].Name my value" gives the word "set", the path "Items[0].Name"
            // and the value "my value"; value is null when there is no text after the path.
            string[] words = line.Split(new[] { ' ' }, 2);
            string argument = words.Length > 1 ? words[1].Trim() : string.Empty;
            string[] pathAndValue = argument.Split(new[] { ' ' }, 2);
            string value = pathAndValue.Length > 1 ? pathAndValue[1].Trim() : null;
            switch (words[0])
            {
                case "run":
                    return VisualStudioStandIn.RunCommandAsync(argument);
                case "show":
                    Top().Show();
                    break;
                case "set":
                    Set(Top().DataContext, pathAndValue[0], value ?? throw new ArgumentException("set needs a value."));
                    break;
                case "exec":
                    // An argument starting with "@" passes the object at that path in the data
                    // context; otherwise the raw text, or null, is passed.
                    return Resolve(Top().DataContext, pathAndValue[0]) is AsyncCommand command
                        ? command.ExecuteAsync(value?.StartsWith("@", StringComparison.Ordinal) == true ? Resolve(Top().DataContext, value.Substring(1)) : value, CancellationToken.None)
                        : throw new ArgumentException($"{pathAndValue[0]} isn't a command.");
                case "answer":
                    StandInPrompt prompt = VisualStudioStandIn.Prompt ?? throw new InvalidOperationException("No prompt is open.");
                    if (argument == "dismiss")
                    {
                        prompt.Dismiss();
                    }
                    else
                    {
                        // A non-numeric answer throws FormatException from int.Parse.
                        prompt.Answer(int.Parse(argument, CultureInfo.InvariantCulture));
                    }

                    break;
                case "infobar":
                    // Only the most recently listed info bar is acted on; the click runs on a
                    // worker, so the 60-second wait applies to it.
                    StandInInfoBar infoBar = VisualStudioStandIn.InfoBars.LastOrDefault() ?? throw new InvalidOperationException("No info bar is open.");
                    return Task.Run(() =>
                    {
                        if (argument == "close")
                        {
                            infoBar.CloseByUser();
                        }
                        else
                        {
                            infoBar.Click(int.Parse(argument, CultureInfo.InvariantCulture));
                        }
                    });
                case "options":
                    return VisualStudioStandIn.ShowOptionPageAsync(argument);
                case "apply":
                    return Task.Run(Top().Apply);
                case "close":
                    Top().Close();
                    break;
                case "open":
                    return ProjectCommand.OpenAsync(argument, s_extension, VisualStudioStandIn.Out);
                default:
                    throw new ArgumentException($"Unknown line. {Usage}");
            }

            // The show, set, answer and close lines finish synchronously.
            return Task.CompletedTask;
        }

        private static StandInWindow Top() => VisualStudioStandIn.TopWindow ?? throw new InvalidOperationException("No window is open.");

        /// <summary>Sets the member at the end of a path ("WifiProfiles[1].Ssid"); "@path" picks an object of the data context.</summary>
        private static void Set(object root, string path, string text)
        {
            // For "WifiProfiles[1].Ssid", target is Resolve(root, "WifiProfiles[1]") and the last
            // segment is "Ssid"; with no dot, dot is -1, so the whole path is the segment and
            // target is root.
            int dot = path.LastIndexOf('.');
            object target = dot < 0 ? root : Resolve(root, path.Substring(0, dot));
            Match segment = Segment(path.Substring(dot + 1));
            PropertyInfo property = Property(target, segment.Groups[1].Value);
            if (segment.Groups[2].Success)
            {
                // An indexed last segment replaces the list element and needs no setter; the
                // element type is the list's first generic argument, so List<string> converts to
                // string, else object.
                IList list = (IList)property.GetValue(target);
                list[int.Parse(segment.Groups[2].Value, CultureInfo.InvariantCulture)] = Value(text, list.GetType().GetGenericArguments().FirstOrDefault() ?? typeof(object), root);
            }
            else if (property.GetSetMethod() == null)
            {
                // GetSetMethod returns only a public setter, so a property with a private setter
                // is refused here even though Property finds non-public properties.
                throw new InvalidOperationException($"{property.Name} can't be set.");
            }
            else
            {
                property.SetValue(target, Value(text, property.PropertyType, root));
            }
        }

        private static object Value(string text, Type type, object root)
        {
            // Unwrapping Nullable lets int? convert "5" to an int. Text starting with "@" yields
            // the object at that path whatever the type; enums parse ignoring case, and other text
            // converts with invariant culture.
            type = Nullable.GetUnderlyingType(type) ?? type;
            return text.StartsWith("@", StringComparison.Ordinal) ? Resolve(root, text.Substring(1))
                : type.IsEnum ? Enum.Parse(type, text, ignoreCase: true)
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>Follows a dotted path with [index]es from the data context.</summary>
        private static object Resolve(object root, string path)
        {
            object current = root;
            foreach (string part in path.Split('.'))
            {
                Match segment = Segment(part);
                // A null value partway along the path makes Property throw "null has no member" at
                // the next part.
                current = Property(current, segment.Groups[1].Value).GetValue(current);
                if (segment.Groups[2].Success)
                {
                    current = ((IList)current)[int.Parse(segment.Groups[2].Value, CultureInfo.InvariantCulture)];
                }
            }

            return current;
        }

        private static Match Segment(string part)
        {
            Match segment = s_segment.Match(part);
            return segment.Success ? segment : throw new ArgumentException($"{part} isn't a member name with an optional [index].");
        }

        private static PropertyInfo Property(object target, string name) =>
            target?.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            ?? throw new ArgumentException($"{target?.GetType().Name ?? "null"} has no member {name}.");
    }
}
