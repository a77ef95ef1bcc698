// Stand-in for Visual Studio's Microsoft.VisualStudio.Imaging.CrispImage (Microsoft.VisualStudio.Imaging):
// a WPF element that shows an image of Visual Studio's image catalog.
using System.Windows;
using Microsoft.VisualStudio.Imaging.Interop;

namespace Microsoft.VisualStudio.Imaging
{
    /// <summary>
    /// Shows the image of a moniker.
    /// </summary>
    public class CrispImage : FrameworkElement
    {
        /// <summary>
        /// The moniker of the image.
        /// </summary>
        public static readonly DependencyProperty MonikerProperty =
            DependencyProperty.Register(nameof(Moniker), typeof(ImageMoniker), typeof(CrispImage));

        /// <summary>
        /// Gets or sets the moniker of the image.
        /// </summary>
        public ImageMoniker Moniker
        {
            get => (ImageMoniker)GetValue(MonikerProperty);
            set => SetValue(MonikerProperty, value);
        }
    }
}
