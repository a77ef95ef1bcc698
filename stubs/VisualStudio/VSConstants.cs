// Stand-in for Visual Studio's Microsoft.VisualStudio.VSConstants: the HRESULT values the shell interfaces return.
namespace Microsoft.VisualStudio
{
    /// <summary>
    /// Constants of the Visual Studio shell.
    /// </summary>
    public static class VSConstants
    {
        /// <summary>The call succeeded.</summary>
        public const int S_OK = 0;

        /// <summary>The call succeeded with a negative answer (nothing more to enumerate, for instance).</summary>
        public const int S_FALSE = 1;

        /// <summary>The call failed.</summary>
        public const int E_FAIL = unchecked((int)0x80004005);
    }
}
