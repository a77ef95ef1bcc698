// Stand-in for VisualStudio.Extensibility's commands (Microsoft.VisualStudio.Extensibility.Commands: Command,
// CommandConfiguration, CommandPlacement, CommandIconConfiguration, IconSettings).
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.VisualStudio.Extensibility.Commands
{
    /// <summary>A command contributed to the menus.</summary>
    public abstract class Command : ExtensionPart
    {
        /// <summary>Gets the display name, placements and icon of the command.</summary>
        public virtual CommandConfiguration CommandConfiguration => null;

        /// <summary>Runs the command.</summary>
        public abstract Task ExecuteCommandAsync(IClientContext context, CancellationToken cancellationToken);
    }

    /// <summary>The display name, placements and icon of a command.</summary>
    public class CommandConfiguration
    {
        /// <summary>Initializes a new instance of the <see cref="CommandConfiguration"/> class.</summary>
        /// <param name="displayName">The display name, or %key% of .vsextension/string-resources.json.</param>
        public CommandConfiguration(string displayName)
        {
            DisplayName = displayName;
        }

        /// <summary>Gets the display name.</summary>
        public string DisplayName { get; }

        /// <summary>Gets or sets the menus where the command is placed.</summary>
        public CommandPlacement[] Placements { get; set; }

        /// <summary>Gets or sets the icon.</summary>
        public CommandIconConfiguration Icon { get; set; }
    }

    /// <summary>A place of a command in the menus.</summary>
    public sealed class CommandPlacement
    {
        private readonly string _menu;

        private CommandPlacement(string menu)
        {
            _menu = menu;
        }

        /// <inheritdoc/>
        public override string ToString() => _menu;

        /// <summary>The known places.</summary>
        public static class KnownPlacements
        {
            /// <summary>Gets View > Other Windows.</summary>
            public static CommandPlacement ViewOtherWindowsMenu => new CommandPlacement("View > Other Windows");
        }
    }

    /// <summary>The icon of a command.</summary>
    public class CommandIconConfiguration
    {
        /// <summary>Initializes a new instance of the <see cref="CommandIconConfiguration"/> class.</summary>
        public CommandIconConfiguration(ImageMoniker iconName, IconSettings iconSettings)
        {
        }
    }

    /// <summary>How the icon of a command is shown.</summary>
    public enum IconSettings
    {
        /// <summary>The icon and the text.</summary>
        IconAndText = 2,
    }
}
