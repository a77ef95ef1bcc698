// Stand-in for Visual Studio's Microsoft.VisualStudio.Shell.Interop (Microsoft.VisualStudio.Interop and friends): the
// COM interfaces of the shell's services (shell, UI shell and window frames, selection tracking, info bars, output
// window, status bar), their service names and property ids. Only the members the extension calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.VisualStudio.Shell.Interop
{
    /// <summary>Service name of <see cref="IVsShell"/>.</summary>
    public interface SVsShell
    {
    }

    /// <summary>Service name of <see cref="IVsUIShell"/>.</summary>
    public interface SVsUIShell
    {
    }

    /// <summary>Service name of <see cref="IVsOutputWindow"/>.</summary>
    public interface SVsOutputWindow
    {
    }

    /// <summary>Service name of <see cref="IVsStatusbar"/>.</summary>
    public interface SVsStatusbar
    {
    }

    /// <summary>Service name of <see cref="IVsInfoBarUIFactory"/>.</summary>
    public interface SVsInfoBarUIFactory
    {
    }

    /// <summary>Service name of <see cref="ITrackSelection"/>, offered by a window frame.</summary>
    public interface STrackSelection
    {
    }

    /// <summary>The shell.</summary>
    public interface IVsShell
    {
        /// <summary>Reads a property of the shell (<see cref="__VSSPROPID7"/>).</summary>
        int GetProperty(int propid, out object pvar);
    }

    /// <summary>The shell: package loading.</summary>
    public interface IVsShell7
    {
        /// <summary>Loads the package with the given Guid; the task ends with the package.</summary>
        Task<object> LoadPackageAsync(ref Guid packageGuid);
    }

    /// <summary>The UI shell: tool windows.</summary>
    public interface IVsUIShell
    {
        /// <summary>Finds a tool window by its persistence slot.</summary>
        int FindToolWindow(uint grfFTW, ref Guid rguidPersistenceSlot, out IVsWindowFrame ppWindowFrame);

        /// <summary>Enumerates the tool window frames.</summary>
        int GetToolWindowEnum(out IEnumWindowFrames ppenum);
    }

    /// <summary>Enumerates window frames.</summary>
    public interface IEnumWindowFrames
    {
        /// <summary>Fetches the next frames; S_OK when all the asked ones were fetched.</summary>
        int Next(uint celt, IVsWindowFrame[] rgelt, out uint pceltFetched);
    }

    /// <summary>The frame of a tool window.</summary>
    public interface IVsWindowFrame
    {
        /// <summary>Shows and activates the window.</summary>
        int Show();

        /// <summary>Shows the window without activating it.</summary>
        int ShowNoActivate();

        /// <summary>Reads a property (<see cref="__VSFPROPID"/>).</summary>
        int GetProperty(int propid, out object pvar);

        /// <summary>Reads a Guid property (<see cref="__VSFPROPID"/>).</summary>
        int GetGuidProperty(int propid, out Guid pguid);
    }

    /// <summary>Publishes the selection of a window to the Properties window.</summary>
    public interface ITrackSelection
    {
        /// <summary>The selection changed.</summary>
        int OnSelectChange(ISelectionContainer pSC);
    }

    /// <summary>A selection.</summary>
    public interface ISelectionContainer
    {
        /// <summary>Gets the selected objects.</summary>
        ICollection SelectedObjects { get; }
    }

    /// <summary>Creates info bars.</summary>
    public interface IVsInfoBarUIFactory
    {
        /// <summary>Creates the UI element of an info bar model.</summary>
        IVsInfoBarUIElement CreateInfoBar(IVsInfoBar infoBar);
    }

    /// <summary>A host of info bars (the main window).</summary>
    public interface IVsInfoBarHost
    {
        /// <summary>Shows an info bar.</summary>
        void AddInfoBar(IVsInfoBarUIElement uiElement);
    }

    /// <summary>The model of an info bar.</summary>
    public interface IVsInfoBar
    {
        /// <summary>Gets the text spans.</summary>
        IReadOnlyList<IVsInfoBarTextSpan> TextSpans { get; }

        /// <summary>Gets the actions.</summary>
        IReadOnlyList<IVsInfoBarActionItem> ActionItems { get; }

        /// <summary>Gets a value indicating whether the info bar has a close button.</summary>
        bool IsCloseButtonVisible { get; }
    }

    /// <summary>A text span of an info bar.</summary>
    public interface IVsInfoBarTextSpan
    {
        /// <summary>Gets the text.</summary>
        string Text { get; }
    }

    /// <summary>An action (link or button) of an info bar.</summary>
    public interface IVsInfoBarActionItem : IVsInfoBarTextSpan
    {
        /// <summary>Gets the context given to the event handlers.</summary>
        object ActionContext { get; }
    }

    /// <summary>A shown info bar.</summary>
    public interface IVsInfoBarUIElement
    {
        /// <summary>Subscribes to its events.</summary>
        int Advise(IVsInfoBarUIEvents eventSink, out uint pdwCookie);

        /// <summary>Unsubscribes from its events.</summary>
        int Unadvise(uint dwCookie);

        /// <summary>Closes it.</summary>
        void Close();
    }

    /// <summary>Events of an info bar.</summary>
    public interface IVsInfoBarUIEvents
    {
        /// <summary>The info bar was closed.</summary>
        void OnClosed(IVsInfoBarUIElement infoBarUIElement);

        /// <summary>An action of the info bar was clicked.</summary>
        void OnActionItemClicked(IVsInfoBarUIElement infoBarUIElement, IVsInfoBarActionItem actionItem);
    }

    /// <summary>The output window.</summary>
    public interface IVsOutputWindow
    {
        /// <summary>Creates a pane.</summary>
        int CreatePane(ref Guid rguidPane, string pszPaneName, int fInitVisible, int fClearWithSolution);

        /// <summary>Gets a pane created before.</summary>
        int GetPane(ref Guid rguidPane, out IVsOutputWindowPane ppPane);
    }

    /// <summary>A pane of the output window.</summary>
    public interface IVsOutputWindowPane
    {
        /// <summary>Writes text, from any thread.</summary>
        int OutputStringThreadSafe(string pszOutputString);
    }

    /// <summary>The status bar.</summary>
    public interface IVsStatusbar
    {
        /// <summary>Shows a text.</summary>
        int SetText(string pszText);

        /// <summary>Shows (inProgress 1) or ends (0) a progress bar; a zero cookie gets a new one.</summary>
        int Progress(ref uint pdwCookie, int fInProgress, string pwszLabel, uint nComplete, uint nTotal);

        /// <summary>Starts (1) or stops (0) an animation.</summary>
        int Animation(int fOnOff, ref object pvIcon);

        /// <summary>Clears the text.</summary>
        int Clear();
    }

    /// <summary>Constants of the shell interop.</summary>
    public static class Constants
    {
        /// <summary>The find animation of the status bar.</summary>
        public const int SBAI_Find = 3;
    }

    /// <summary>Window frame property ids.</summary>
    public enum __VSFPROPID
    {
        /// <summary>The caption of the window.</summary>
        VSFPROPID_Caption = -3004,

        /// <summary>The persistence slot Guid of the window.</summary>
        VSFPROPID_GuidPersistenceSlot = -4007,

        /// <summary>The service provider (OLE) of the frame.</summary>
        VSFPROPID_SPFrame = -3011,
    }

    /// <summary>Shell property ids.</summary>
    public enum __VSSPROPID7
    {
        /// <summary>The info bar host of the main window.</summary>
        VSSPROPID_MainWindowInfoBarHost = -9072,
    }

    /// <summary>Flags of <see cref="IVsUIShell.FindToolWindow"/>.</summary>
    [Flags]
    public enum __VSFINDTOOLWIN
    {
        /// <summary>Creates the window of the slot if it doesn't exist yet.</summary>
        FTW_fForceCreate = 2,
    }
}
