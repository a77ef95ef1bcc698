// Stand-in for Visual Studio's Microsoft.VisualStudio.OLE.Interop.IServiceProvider: the COM service provider that
// window frames offer. The object comes back as an object instead of a COM pointer.
using System;

namespace Microsoft.VisualStudio.OLE.Interop
{
    /// <summary>
    /// A COM service provider.
    /// </summary>
    public interface IServiceProvider
    {
        /// <summary>Gets the service named <paramref name="guidService"/>.</summary>
        int QueryService(ref Guid guidService, ref Guid riid, out object ppvObject);
    }
}
