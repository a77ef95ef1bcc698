/*
 * Shows Visual Studio's help dialog, which lists a fixed set of help links with icons, the
 * extension version and a close button. The constructor loads the XAML, starts a telemetry session
 * for the dialog and binds the static link list to the Links control. When a link raises
 * RequestNavigate, the handler opens the URI in the system browser and records the click twice:
 * once through the extension-wide tracker and once as an action on this dialog's session.
 */
namespace nanoFramework.Tools.VisualStudio.Extension
{
    using System;
    using System.Collections.Generic;
    using Microsoft.VisualStudio.Imaging;
    using Microsoft.VisualStudio.Imaging.Interop;
    using Microsoft.VisualStudio.PlatformUI;
    using Microsoft.VisualStudio.Shell;
    using System.Windows;
    using System.Windows.Navigation;

    /// <summary>
    /// Interaction logic for HelpDialog.xaml
    /// </summary>
    /// <seealso cref="DialogWindow" />
    public partial class HelpDialog : DialogWindow
    {
        /// <summary>
        /// Built once per type and shared by every dialog instance; the list order is the order the
        /// links appear in.
        /// </summary>
        private static readonly IReadOnlyList<HelpLink> s_links = new List<HelpLink>
        {
            new HelpLink(KnownMonikers.Library, "Documentation", "Getting started guides, tutorials and how-tos.", "Read the docs", "https://docs.example/index.html"),
            new HelpLink(KnownMonikers.ClassLibrary, "API reference", "The classes and members of the class libraries.", "Browse the API", "https://docs.example/api/index.html"),
            new HelpLink(KnownMonikers.Code, "Samples", "Ready to run samples for most features and devices.", "Explore samples", "https://github.com/example-org/samples"),
            new HelpLink(KnownMonikers.Team, "Discord", "Ask questions and chat with the community and the team.", "Join us on Discord", "https://discord.gg/example"),
            new HelpLink(KnownMonikers.Bug, "Issues", "Found a bug or have an idea? Let us know.", "Report an issue", "https://github.com/example-org/home/issues"),
            new HelpLink(KnownMonikers.GitHub, "GitHub", "Like the project? A star helps others find it.", "Star the project", "https://github.com/example-org/home"),
            new HelpLink(KnownMonikers.Rating, "Marketplace", "Enjoying the extension? A review makes a difference.", "Rate the extension", "https://marketplace.visualstudio.com/items?itemName=example-publisher.example-extension"),
            new HelpLink(KnownMonikers.Web, "Website", "News and everything about .NET nanoFramework.", "Visit the website", "https://www.example"),
        };

        /// <summary>
        /// Session started in the constructor and reused by the link handler, so each click is
        /// recorded against the dialog that raised it.
        /// </summary>
        private readonly DialogTelemetry _telemetry;

        public HelpDialog()
        {
            // Must run first, because Links and VersionText exist only after the XAML is loaded.
            this.InitializeComponent();
            DialogIcon.Apply(this);

            _telemetry = DialogTelemetry.Start(this, "help", null);

            Links.ItemsSource = s_links;
            VersionText.Text = $"Version {NanoFrameworkPackage.NanoFrameworkExtensionVersion}";
        }

        private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Throws when called from a background thread, because opening the browser requires
            // the UI thread.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Link_RequestNavigate));

            // AbsoluteUri passes the full escaped URI string.
            VsShellUtilities.OpenSystemBrowser(e.Uri.AbsoluteUri);
            ExtensionTelemetry.TrackHyperlinkClicked(e.Uri, "helpDialog");
            _telemetry.AddAction(ExtensionTelemetry.GetLinkName(e.Uri));

            // Marks the event handled so it stops routing to other handlers once the browser is
            // opened.
            e.Handled = true;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// A quick help link shown by the <see cref="HelpDialog"/>.
        /// </summary>
        public sealed class HelpLink
        {
            public HelpLink(ImageMoniker moniker, string title, string description, string action, string url)
            {
                Moniker = moniker;
                Title = title;
                Description = description;
                Action = action;
                // A malformed string throws UriFormatException here, which would fail the static
                // list initializer on first use of the dialog.
                Url = new Uri(url);
            }

            public ImageMoniker Moniker { get; }

            public string Title { get; }

            public string Description { get; }

            public string Action { get; }

            public Uri Url { get; }
        }
    }
}
