// Stand-in for Visual Studio's shell services (SVsShell, SVsUIShell, SVsOutputWindow, SVsStatusbar,
// SVsInfoBarUIFactory, the main window's info bar host, the window frames and the Properties window): they keep
// Visual Studio's state and write what it would show to VisualStudioStandIn.Out.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.Shell.StandIn
{
    /// <summary>
    /// The services of the shell, one object serving them all.
    /// </summary>
    internal sealed class VisualStudioServices : IVsShell, IVsShell7, IVsUIShell, IVsOutputWindow, IVsStatusbar, IVsInfoBarUIFactory, IVsInfoBarHost, ITrackSelection
    {
        /// <summary>The persistence slot of the Properties window.</summary>
        private static readonly Guid s_propertiesWindow = new Guid("EEFA5220-E298-11D0-8F78-00A0C9110057");

        private readonly List<WindowFrame> _frames = new List<WindowFrame>();
        private readonly Dictionary<Guid, OutputPane> _panes = new Dictionary<Guid, OutputPane>();
        private object[] _selection = new object[0];
        private uint _lastProgressCookie;
        private bool _animating;

        public VisualStudioServices()
        {
            _frames.Add(new WindowFrame(this, "Properties", s_propertiesWindow));
        }

        public void AddFrame(string caption, Guid slot)
        {
            lock (_frames)
            {
                _frames.Add(new WindowFrame(this, caption, slot));
            }
        }

        /// <summary>
        /// Only the main window's info bar host is answered in this stub; every other property
        /// gives null and E_FAIL, whereas Visual Studio's IVsShell.GetProperty returns values for
        /// many shell properties.
        /// </summary>
        public int GetProperty(int propid, out object pvar)
        {
            pvar = propid == (int)__VSSPROPID7.VSSPROPID_MainWindowInfoBarHost ? this : null;
            return pvar == null ? VSConstants.E_FAIL : VSConstants.S_OK;
        }

        public Task<object> LoadPackageAsync(ref Guid packageGuid) => AsObjectAsync(VisualStudioStandIn.LoadPackageAsync(packageGuid));

        /// <summary>
        /// The flags in grfFTW are ignored in this stub, so a slot with no frame gives E_FAIL even
        /// with FTW_fForceCreate, which in Visual Studio creates the tool window.
        /// </summary>
        public int FindToolWindow(uint grfFTW, ref Guid rguidPersistenceSlot, out IVsWindowFrame ppWindowFrame)
        {
            Guid slot = rguidPersistenceSlot;
            lock (_frames)
            {
                ppWindowFrame = _frames.FirstOrDefault(f => f.Slot == slot);
            }

            return ppWindowFrame == null ? VSConstants.E_FAIL : VSConstants.S_OK;
        }

        public int GetToolWindowEnum(out IEnumWindowFrames ppenum)
        {
            lock (_frames)
            {
                ppenum = new FrameEnumerator(_frames.ToArray());
            }

            return VSConstants.S_OK;
        }

        /// <summary>
        /// fInitVisible and fClearWithSolution are ignored in this stub, unlike Visual Studio,
        /// which uses them to decide whether the new pane is shown and whether it is cleared when
        /// the solution closes.
        /// </summary>
        public int CreatePane(ref Guid rguidPane, string pszPaneName, int fInitVisible, int fClearWithSolution)
        {
            lock (_panes)
            {
                _panes[rguidPane] = new OutputPane(pszPaneName);
            }

            return VSConstants.S_OK;
        }

        public int GetPane(ref Guid rguidPane, out IVsOutputWindowPane ppPane)
        {
            lock (_panes)
            {
                _panes.TryGetValue(rguidPane, out OutputPane pane);
                ppPane = pane;
            }

            return ppPane == null ? VSConstants.E_FAIL : VSConstants.S_OK;
        }

        public int SetText(string pszText)
        {
            VisualStudioStandIn.Write("[Status bar] ", pszText);
            return VSConstants.S_OK;
        }

        public int Progress(ref uint pdwCookie, int fInProgress, string pwszLabel, uint nComplete, uint nTotal)
        {
            if (pdwCookie == 0)
            {
                pdwCookie = ++_lastProgressCookie;
            }

            VisualStudioStandIn.Write("[Status bar] ", fInProgress == 0 ? "(progress ended)" : nTotal == 0 ? $"{pwszLabel} (in progress)" : $"{pwszLabel} [{nComplete}/{nTotal}]");
            return VSConstants.S_OK;
        }

        public int Animation(int fOnOff, ref object pvIcon)
        {
            if (_animating != (fOnOff != 0))
            {
                _animating = fOnOff != 0;
                VisualStudioStandIn.Write("[Status bar] ", _animating ? "(animation on)" : "(animation off)");
            }

            return VSConstants.S_OK;
        }

        public int Clear()
        {
            VisualStudioStandIn.Write("[Status bar] ", "Ready");
            return VSConstants.S_OK;
        }

        public IVsInfoBarUIElement CreateInfoBar(IVsInfoBar infoBar) => new StandInInfoBar(infoBar);

        public void AddInfoBar(IVsInfoBarUIElement uiElement) => VisualStudioStandIn.Open((StandInInfoBar)uiElement);

        public int OnSelectChange(ISelectionContainer pSC)
        {
            bool wasEmpty;
            lock (_frames)
            {
                wasEmpty = _selection.Length == 0;
                _selection = pSC.SelectedObjects?.Cast<object>().ToArray() ?? new object[0];
            }

            // the Properties window is open, as in the default layout of Visual Studio; an empty one stays as it is
            if (!wasEmpty || _selection.Length > 0)
            {
                ShowProperties();
            }

            return VSConstants.S_OK;
        }

        private static async Task<object> AsObjectAsync(Task<Package> package) => await package;

        /// <summary>Shows the Properties window: the selected object's properties by category.</summary>
        private void ShowProperties()
        {
            object[] selection;
            lock (_frames)
            {
                selection = _selection;
            }

            List<string> lines = new List<string>();
            if (selection.Length == 0)
            {
                lines.Add("(nothing selected)");
            }

            foreach (object selected in selection)
            {
                lines.Add($"{System.ComponentModel.TypeDescriptor.GetComponentName(selected)} {System.ComponentModel.TypeDescriptor.GetClassName(selected)}");
                VisualStudioStandIn.DescribeProperties(selected, string.Empty, lines, byCategory: true);
            }

            VisualStudioStandIn.Write("[Properties] ", lines);
        }

        /// <summary>
        /// The frame of a tool window; the Properties window's frame shows the selection when shown.
        /// </summary>
        private sealed class WindowFrame : IVsWindowFrame, OLE.Interop.IServiceProvider
        {
            private readonly VisualStudioServices _services;
            private readonly string _caption;

            public WindowFrame(VisualStudioServices services, string caption, Guid slot)
            {
                _services = services;
                _caption = caption;
                Slot = slot;
            }

            public Guid Slot { get; }

            /// <summary>
            /// Show does not activate the window in this stub and acts like ShowNoActivate, whereas
            /// in Visual Studio Show also activates the frame.
            /// </summary>
            public int Show() => ShowNoActivate();

            public int ShowNoActivate()
            {
                if (Slot == s_propertiesWindow)
                {
                    _services.ShowProperties();
                }

                return VSConstants.S_OK;
            }

            /// <summary>
            /// Only the caption and the frame's service provider are answered in this stub, unlike
            /// Visual Studio's window frames, which answer many other frame properties.
            /// </summary>
            public int GetProperty(int propid, out object pvar)
            {
                pvar = propid switch
                {
                    (int)__VSFPROPID.VSFPROPID_Caption => _caption,
                    (int)__VSFPROPID.VSFPROPID_SPFrame => this,
                    _ => null,
                };
                return pvar == null ? VSConstants.E_FAIL : VSConstants.S_OK;
            }

            public int GetGuidProperty(int propid, out Guid pguid)
            {
                pguid = propid == (int)__VSFPROPID.VSFPROPID_GuidPersistenceSlot ? Slot : Guid.Empty;
                return pguid == Guid.Empty ? VSConstants.E_FAIL : VSConstants.S_OK;
            }

            public int QueryService(ref Guid guidService, ref Guid riid, out object ppvObject)
            {
                ppvObject = guidService == typeof(STrackSelection).GUID ? _services : null;
                return ppvObject == null ? VSConstants.E_FAIL : VSConstants.S_OK;
            }
        }

        /// <summary>Enumerates a snapshot of the frames.</summary>
        private sealed class FrameEnumerator : IEnumWindowFrames
        {
            private readonly WindowFrame[] _frames;
            private int _next;

            public FrameEnumerator(WindowFrame[] frames)
            {
                _frames = frames;
            }

            public int Next(uint celt, IVsWindowFrame[] rgelt, out uint pceltFetched)
            {
                pceltFetched = 0;
                while (pceltFetched < celt && _next < _frames.Length)
                {
                    rgelt[pceltFetched++] = _frames[_next++];
                }

                return pceltFetched == celt ? VSConstants.S_OK : VSConstants.S_FALSE;
            }
        }

        /// <summary>A pane of the output window: each line written as "[Output pane] line".</summary>
        private sealed class OutputPane : IVsOutputWindowPane
        {
            private readonly string _prefix;

            public OutputPane(string name)
            {
                _prefix = $"[Output {name}] ";
            }

            public int OutputStringThreadSafe(string pszOutputString)
            {
                string text = pszOutputString.EndsWith("\n") ? pszOutputString.Substring(0, pszOutputString.Length - 1) : pszOutputString;
                VisualStudioStandIn.Write(_prefix, text);
                return VSConstants.S_OK;
            }
        }
    }
}
