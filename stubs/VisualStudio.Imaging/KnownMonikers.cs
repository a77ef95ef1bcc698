// Stand-in for Visual Studio's Microsoft.VisualStudio.Imaging.KnownMonikers: the monikers of the images of Visual
// Studio's own image catalog that the extension names.
using System;
using Microsoft.VisualStudio.Imaging.Interop;

namespace Microsoft.VisualStudio.Imaging
{
    /// <summary>
    /// The known images of Visual Studio's image catalog.
    /// </summary>
    public static class KnownMonikers
    {
        private static readonly Guid s_catalog = new Guid("ae27a6b0-e345-4288-96df-5eaf394ee369");

        /// <summary>Gets the Bug image.</summary>
        public static ImageMoniker Bug => Of(1);

        /// <summary>Gets the ClassLibrary image.</summary>
        public static ImageMoniker ClassLibrary => Of(2);

        /// <summary>Gets the Code image.</summary>
        public static ImageMoniker Code => Of(3);

        /// <summary>Gets the GitHub image.</summary>
        public static ImageMoniker GitHub => Of(4);

        /// <summary>Gets the Library image.</summary>
        public static ImageMoniker Library => Of(5);

        /// <summary>Gets the Rating image.</summary>
        public static ImageMoniker Rating => Of(6);

        /// <summary>Gets the StatusInformation image.</summary>
        public static ImageMoniker StatusInformation => Of(7);

        /// <summary>Gets the Team image.</summary>
        public static ImageMoniker Team => Of(8);

        /// <summary>Gets the Web image.</summary>
        public static ImageMoniker Web => Of(9);

        private static ImageMoniker Of(int id) => new ImageMoniker { Guid = s_catalog, Id = id };
    }
}
