// Stand-in for Visual Studio's Microsoft.VisualStudio.Imaging.Interop.ImageMoniker: the identity of an image of the
// image catalog (a catalog Guid and an id).
using System;

namespace Microsoft.VisualStudio.Imaging.Interop
{
    /// <summary>
    /// Identifies an image of the image catalog.
    /// </summary>
    public struct ImageMoniker
    {
        /// <summary>
        /// The catalog of the image.
        /// </summary>
        public Guid Guid;

        /// <summary>
        /// The id of the image in its catalog.
        /// </summary>
        public int Id;
    }
}
