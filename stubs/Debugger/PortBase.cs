// Stand-in for the nanoFramework debugger library (nanoFramework.Tools.Debugger): the port that finds the devices,
// here the simulated boards of the devices file (NANOFRAMEWORK_DEVICES) and the virtual devices of running nanoclr
// stand-ins (markers in NANOCLR_STANDIN_DIR).

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using nanoFramework.Tools.Debugger.WireProtocol;

namespace nanoFramework.Tools.Debugger
{
    /// <summary>
    /// Finds the nanoDevices and keeps their list.
    /// </summary>
    public abstract class PortBase
    {
        private readonly object _scanLock = new object();
        private readonly HashSet<string> _excludedPorts;
        private readonly bool _networkDiscovery;
        private readonly bool _mcubootSmpDiscovery;
        private Dictionary<string, Board> _boards = new Dictionary<string, Board>();
        private Func<string, string> _authenticationTokenProvider;
        private Timer _watcher;
        private bool _scanRequested;

        private PortBase(IEnumerable<string> portExclusionList, bool networkDiscovery, bool mcubootSmpDiscovery)
        {
            _excludedPorts = new HashSet<string>(portExclusionList ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            _networkDiscovery = networkDiscovery;
            _mcubootSmpDiscovery = mcubootSmpDiscovery;
        }

        /// <summary>
        /// Raised after a requested scan, and after a watcher scan that changed the list.
        /// </summary>
        public event EventHandler DeviceEnumerationCompleted;

        /// <summary>The devices found; changed on worker threads.</summary>
        public ObservableCollection<NanoDeviceBase> NanoFrameworkDevices { get; } = new ObservableCollection<NanoDeviceBase>();

        /// <summary>Whether the last requested scan completed.</summary>
        public bool IsDevicesEnumerationComplete { get; private set; }

        /// <summary>
        /// Gives the token of a device (by ConnectionId), or null when none is known. The locked devices ask the new
        /// provider at once.
        /// </summary>
        public Func<string, string> AuthenticationTokenProvider
        {
            get => _authenticationTokenProvider;
            set
            {
                lock (_scanLock)
                {
                    _authenticationTokenProvider = value;
                    foreach (NanoDeviceBase device in NanoFrameworkDevices)
                    {
                        device.Authenticate();
                    }
                }
            }
        }

        /// <summary>
        /// Creates the port; with <paramref name="startDeviceWatchers"/> it starts looking for devices at once.
        /// </summary>
        public static PortBase CreateInstance(bool startDeviceWatchers, IEnumerable<string> portExclusionList, bool networkDiscovery, bool mcubootSmpDiscovery)
        {
            PortBase port = new Instance(portExclusionList, networkDiscovery, mcubootSmpDiscovery);
            if (startDeviceWatchers)
            {
                port.StartDeviceWatchers();
            }

            return port;
        }

        /// <summary>
        /// Scans again, on a worker thread; the devices in the bootloader of the chip maker are back, as after a reset.
        /// </summary>
        public void ReScanDevices()
        {
            RequestScan();
            Task.Run(() => Scan(resetBootloaders: true));
        }

        /// <summary>
        /// Scans now and then every second, so that devices come and go.
        /// </summary>
        public void StartDeviceWatchers()
        {
            if (_watcher == null)
            {
                RequestScan();
                _watcher = new Timer(_ => Scan(resetBootloaders: false), null, 0, 1000);
            }
        }

        /// <summary>
        /// Stops the scans of the watchers.
        /// </summary>
        public void StopDeviceWatchers()
        {
            _watcher?.Dispose();
            _watcher = null;
        }

        private void RequestScan()
        {
            IsDevicesEnumerationComplete = false;
            _scanRequested = true;
        }

        private void Scan(bool resetBootloaders)
        {
            lock (_scanLock)
            {
                bool requested = _scanRequested;
                _scanRequested = false;
                List<NanoDeviceBase> listed = null;
                try
                {
                    listed = ReadBoards(resetBootloaders);
                }
                catch (Exception ex)
                {
                    // a devices file being written, or with a mistake: the list stays as it is
                    if (requested)
                    {
                        Console.Error.WriteLine("nanoFramework devices: " + ex.Message);
                    }
                }

                bool changed = false;

                if (listed != null)
                {
                    foreach (NanoDeviceBase device in NanoFrameworkDevices.Except(listed).ToList())
                    {
                        changed |= NanoFrameworkDevices.Remove(device);
                    }

                    foreach (NanoDeviceBase device in listed.Except(NanoFrameworkDevices).ToList())
                    {
                        // a device that requires a token asks for it when it is found
                        device.Authenticate();
                        NanoFrameworkDevices.Add(device);
                        changed = true;
                    }
                }

                IsDevicesEnumerationComplete = true;
                if (requested || changed)
                {
                    DeviceEnumerationCompleted?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        // Reads the devices file and the nanoclr markers, keeping the board of an unchanged definition. Returns the
        // devices to list.
        private List<NanoDeviceBase> ReadBoards(bool resetBootloaders)
        {
            string file = Environment.GetEnvironmentVariable("NANOFRAMEWORK_DEVICES");
            string markers = Environment.GetEnvironmentVariable("NANOCLR_STANDIN_DIR") ?? Path.Combine(Path.GetTempPath(), "nanoclr-stand-in");
            List<XElement> definitions = (string.IsNullOrEmpty(file) ? Enumerable.Empty<XElement>() : XDocument.Load(file).Root.Elements("device"))
                .Concat(Directory.Exists(markers) ? Directory.GetFiles(markers, "*.run").Select(VirtualDevice).Where(d => d != null) : Enumerable.Empty<XElement>())
                .ToList();

            var boards = new Dictionary<string, Board>();
            var listed = new List<NanoDeviceBase>();
            foreach (XElement definition in definitions)
            {
                string id = (string)definition.Attribute("port");
                if (id == null || _excludedPorts.Contains(id) || boards.ContainsKey(id))
                {
                    continue;
                }

                if (!_boards.TryGetValue(id, out Board board) || board.Definition != definition.ToString() ||
                    (resetBootloaders && board.State == BoardState.ProprietaryBooter))
                {
                    board = new Board(this, definition);
                }

                boards[id] = board;
                NanoDeviceBase device = board.Listed;
                if (device != null && (board.Transport != TransportType.TcpIp || _networkDiscovery) && (!device.IsMcubootSmp || _mcubootSmpDiscovery))
                {
                    listed.Add(device);
                }
            }

            foreach (Board gone in _boards.Values.Except(boards.Values))
            {
                gone.Removed = true;
            }

            _boards = boards;
            return listed;
        }

        // The device of a nanoclr marker (pid, nanoCLR version, "network"), while its process runs.
        private static XElement VirtualDevice(string marker)
        {
            string[] lines = File.ReadAllLines(marker);
            string port = Path.GetFileNameWithoutExtension(marker);
            try
            {
                Process.GetProcessById(int.Parse(lines[0])).Dispose();
            }
            catch (ArgumentException)
            {
                // nanoclr was stopped without removing its marker
                return null;
            }

            return XElement.Parse(
                $"<device port='{port}' pid='{lines[0]}' description='Virtual nanoDevice @ {port}' target='NANOCLR_VIRTUAL' platform='Virtual'" +
                $" clrVersion='{lines.ElementAtOrDefault(1)}' capabilities='FloatingPoint ExceptionFilters SoftReboot'>" +
                "<memory type='RAM' address='0x00000000' size='0x00400000'/><memory type='FLASH' address='0x10000000' size='0x00400000'/>" +
                "<sector usage='nanoCLR' address='0x10000000' blocks='1' blockSize='0x00200000'/>" +
                "<sector usage='Deployment' address='0x10200000' blocks='32' blockSize='0x00010000'/>" +
                "<native name='mscorlib' version='100.5.0.19'/><native name='nanoFramework.Runtime.Events' version='100.0.8.0'/>" +
                (lines.Contains("network") ? "<native name='System.Net' version='100.2.0.1'/><network interface='Ethernet' mode='DHCP' mac='00:15:5D:4E:00:01'/>" : string.Empty) +
                "</device>");
        }

        private sealed class Instance : PortBase
        {
            internal Instance(IEnumerable<string> portExclusionList, bool networkDiscovery, bool mcubootSmpDiscovery)
                : base(portExclusionList, networkDiscovery, mcubootSmpDiscovery)
            {
            }
        }
    }
}
