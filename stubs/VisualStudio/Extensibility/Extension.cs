// Stand-in for VisualStudio.Extensibility's extension model (Microsoft.VisualStudio.Extensibility: Extension,
// ExtensionConfiguration, ExtensionPart, VisualStudioExtensibility, VisualStudioContributionAttribute, IClientContext,
// ImageMoniker): the entry point and contributions Visual Studio finds in an extension assembly.
using System;
using Microsoft.VisualStudio.Extensibility.Shell;

namespace Microsoft.VisualStudio.Extensibility
{
    /// <summary>Marks a contribution (entry point, command, tool window) Visual Studio creates.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class VisualStudioContributionAttribute : Attribute
    {
    }

    /// <summary>The entry point of a VisualStudio.Extensibility extension.</summary>
    public abstract class Extension
    {
        /// <summary>Gets how the extension is hosted.</summary>
        public virtual ExtensionConfiguration ExtensionConfiguration => null;
    }

    /// <summary>How an extension is hosted.</summary>
    public class ExtensionConfiguration
    {
        /// <summary>Gets or sets a value indicating whether the extension runs in the Visual Studio process.</summary>
        public bool RequiresInProcessHosting { get; set; }
    }

    /// <summary>A part of an extension (command, tool window) with access to the extensibility API.</summary>
    public abstract class ExtensionPart
    {
        /// <summary>Gets the extensibility API of the extension.</summary>
        protected internal VisualStudioExtensibility Extensibility { get; internal set; }
    }

    /// <summary>The extensibility API of an extension.</summary>
    public class VisualStudioExtensibility
    {
        /// <summary>Gets the shell API.</summary>
        public ShellExtensibility Shell() => new ShellExtensibility(this);
    }

    /// <summary>The context of a command execution.</summary>
    public interface IClientContext
    {
    }

    /// <summary>An image of the image catalog, for VisualStudio.Extensibility.</summary>
    public readonly struct ImageMoniker
    {
        private readonly string _name;

        private ImageMoniker(string name)
        {
            _name = name;
        }

        /// <summary>An image of the extension's own images.</summary>
        public static ImageMoniker Custom(string name) => new ImageMoniker("Custom." + name);

        /// <inheritdoc/>
        public override string ToString() => _name;

        /// <summary>The known images.</summary>
        public static class KnownValues
        {
            /// <summary>Gets the Network image.</summary>
            public static ImageMoniker Network => new ImageMoniker("KnownValues.Network");

            /// <summary>Gets the Processor image.</summary>
            public static ImageMoniker Processor => new ImageMoniker("KnownValues.Processor");

            /// <summary>Gets the USB image.</summary>
            public static ImageMoniker USB => new ImageMoniker("KnownValues.USB");
        }
    }
}
