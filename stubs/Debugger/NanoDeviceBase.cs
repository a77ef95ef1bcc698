// Stand-in for the nanoFramework debugger library (nanoFramework.Tools.Debugger): a nanoDevice as the library lists
// it, here a face of a simulated board (Board.cs) that answers from the board's state and changes it.

using System;
using System.Linq;
using nanoFramework.Tools.Debugger.Mcumgr;
using nanoFramework.Tools.Debugger.WireProtocol;

namespace nanoFramework.Tools.Debugger
{
    /// <summary>
    /// A nanoDevice: a nanoFramework device, or an MCUboot device talking SMP.
    /// </summary>
    public class NanoDeviceBase
    {
        private readonly string _token;
        private DeviceAuthenticationState _authenticationState;

        internal NanoDeviceBase(Board board, bool isMcubootSmp)
        {
            Board = board;
            IsMcubootSmp = isMcubootSmp;
            _token = isMcubootSmp ? null : board.Token;
            _authenticationState = _token == null ? DeviceAuthenticationState.Unlocked : DeviceAuthenticationState.Required;
        }

        /// <summary>
        /// Raised when <see cref="AuthenticationState"/> changes.
        /// </summary>
        public event EventHandler AuthenticationStateChanged;

        /// <summary>Name of the device in lists.</summary>
        public string Description => IsMcubootSmp ? $"{Board.TargetName} MCUboot @ {ConnectionId}" : Board.Description;

        /// <summary>Name of the target (firmware).</summary>
        public string TargetName => Board.TargetName;

        /// <summary>Platform of the target.</summary>
        public string Platform => Board.Platform;

        /// <summary>How the device is reached.</summary>
        public TransportType Transport => Board.Transport;

        /// <summary>Port, or host and port, of the device.</summary>
        public string ConnectionId => Board.ConnectionId;

        /// <summary>Serial number, when the device has one.</summary>
        public string SerialNumber => Board.SerialNumber;

        /// <summary>Version of nanoCLR.</summary>
        public Version CLRVersion => Board.ClrVersion;

        /// <summary>Version of nanoBooter.</summary>
        public Version BooterVersion => Board.BooterVersion;

        /// <summary>Whether the device has nanoBooter.</summary>
        public bool HasNanoBooter => !IsMcubootSmp && Board.HasNanoBooter;

        /// <summary>Whether the device has a bootloader of the chip maker.</summary>
        public bool HasProprietaryBooter => !IsMcubootSmp && Board.HasProprietaryBooter;

        /// <summary>Whether the device boots through MCUboot.</summary>
        public bool HasMCUboot => !IsMcubootSmp && Board.HasMcuboot;

        /// <summary>Whether this is an MCUboot device in serial recovery, talking SMP.</summary>
        public bool IsMcubootSmp { get; }

        /// <summary>What the MCUboot device reports; null for nanoFramework devices.</summary>
        public McubootSmpInfo McubootSmpInfo => !IsMcubootSmp ? null : !Answers
            ? new McubootSmpInfo { Images = new System.Collections.Generic.List<McumgrImageInfo>(), ImageListError = "The device didn't reply to the image list request." }
            : new McubootSmpInfo
            {
                DeviceInfo = new McumgrDeviceInfo
                {
                    McubootVersion = Board.McubootVersion,
                    NanoMcubootVersion = Board.NanoMcubootVersion,
                    ClrVersion = Board.Images.FirstOrDefault(i => i.ImageIndex == 0 && i.SlotIndex == 0 && i.ValidHeader != 0)?.Version.ToString(),
                    OemInfo = Board.OemInfo,
                    DeploymentAvailable = Board.Images.Any(i => i.ImageIndex == 1 && i.SlotIndex == 0 && i.ValidHeader != 0),
                },
                Images = Board.Images.Select(i => new McumgrImageInfo
                {
                    Image = i.ImageIndex,
                    Slot = i.SlotIndex,
                    Version = i.ValidHeader == 0 ? null : i.Version.ToString(),
                    Active = ((MonitorImageStateFlags)i.Flags).HasFlag(MonitorImageStateFlags.Active),
                    Confirmed = ((MonitorImageStateFlags)i.Flags).HasFlag(MonitorImageStateFlags.Confirmed),
                    Pending = ((MonitorImageStateFlags)i.Flags).HasFlag(MonitorImageStateFlags.Pending),
                    Bootable = i.ValidHeader != 0,
                }).ToList(),
            };

        /// <summary>Whether the device got the token it requires.</summary>
        public DeviceAuthenticationState AuthenticationState => _authenticationState;

        /// <summary>The debug engine, null until <see cref="CreateDebugEngine"/>.</summary>
        public Engine DebugEngine { get; private set; }

        /// <summary>The firmware info, asked from the device.</summary>
        public INanoFrameworkDeviceInfo DeviceInfo => GetDeviceInfo(false);

        internal Board Board { get; }

        /// <summary>Whether the device answers: it shows, replies and isn't locked.</summary>
        internal bool Answers => Board.Listed == this && !Board.Removed && Board.Responsive &&
            _authenticationState == DeviceAuthenticationState.Unlocked;

        /// <summary>What answers on the device now.</summary>
        internal ConnectionSource Running => !Answers ? ConnectionSource.Unknown
            : Board.State == BoardState.NanoClr ? ConnectionSource.nanoCLR
            : Board.State == BoardState.NanoBooter ? ConnectionSource.nanoBooter : ConnectionSource.Unknown;

        /// <summary>
        /// Creates the debug engine of the device, once.
        /// </summary>
        public void CreateDebugEngine() => DebugEngine ??= new Engine(this);

        /// <summary>
        /// Asks the device what it runs.
        /// </summary>
        public ConnectionSource Ping() => Running;

        /// <summary>
        /// Asks the device for its firmware info; it is valid while the device runs nanoCLR.
        /// </summary>
        public INanoFrameworkDeviceInfo GetDeviceInfo(bool force) => new DeviceInfo(Board, Running == ConnectionSource.nanoCLR);

        /// <summary>
        /// Asks the token provider of the port for the device's token again, even if the device is unlocked when
        /// <paramref name="force"/> is set.
        /// </summary>
        /// <returns>The new state.</returns>
        public DeviceAuthenticationState RetryAuthentication(bool force) => Authenticate(force);

        /// <summary>
        /// Reboots the device. An MCUboot SMP device resets into nanoCLR whatever the option.
        /// </summary>
        /// <returns>Whether the device took the request.</returns>
        public bool RebootDevice(RebootOptions options = RebootOptions.NormalReboot, IProgress<string> progress = null)
        {
            BoardState? next = IsMcubootSmp ? BoardState.NanoClr : options switch
            {
                RebootOptions.EnterNanoBooter when HasNanoBooter => BoardState.NanoBooter,
                RebootOptions.EnterProprietaryBooter when HasProprietaryBooter => BoardState.ProprietaryBooter,
                RebootOptions.BooterToMcuboot when HasMCUboot && Board.Capabilities.Contains(nameof(CLRCapabilities.SoftReboot)) => BoardState.Mcuboot,
                RebootOptions.ClrOnly or RebootOptions.NormalReboot => BoardState.NanoClr,
                _ => null,
            };

            if (!Answers || next == null)
            {
                return false;
            }

            progress?.Report($"{Description} took the {options} request.");
            Board.State = next.Value;
            Board.Paused = false;
            if (DebugEngine != null)
            {
                DebugEngine.ConnectionSource = Running;
            }

            return true;
        }

        /// <summary>
        /// Erases the deployment area (the only option there is), reporting each sector.
        /// </summary>
        /// <returns>Whether it was erased.</returns>
        public bool Erase(EraseOptions options, IProgress<MessageWithProgress> progress = null, IProgress<string> log = null)
        {
            if (!Answers)
            {
                return false;
            }

            var sectors = Board.FlashSectorMap.Where(s => s.Flags == Board.DeploymentUsage).ToList();
            for (int i = 0; i < sectors.Count; i++)
            {
                progress?.Report(new MessageWithProgress($"Erasing sector 0x{sectors[i].StartAddress:X8}...", (uint)i + 1, (uint)sectors.Count));
            }

            Board.Deployment.Clear();
            log?.Report($"{Description}: {options} erased.");
            return true;
        }

        /// <summary>
        /// Asks the port's token provider for the token, when the device requires one and is locked (or always when
        /// <paramref name="force"/> is set), and raises <see cref="AuthenticationStateChanged"/> on a change.
        /// </summary>
        internal DeviceAuthenticationState Authenticate(bool force = false)
        {
            if (_token != null && (force || _authenticationState != DeviceAuthenticationState.Unlocked))
            {
                string token = Board.Port.AuthenticationTokenProvider?.Invoke(ConnectionId);
                DeviceAuthenticationState state = token == null ? DeviceAuthenticationState.Required
                    : token == _token ? DeviceAuthenticationState.Unlocked : DeviceAuthenticationState.Rejected;

                if (state != _authenticationState)
                {
                    _authenticationState = state;
                    AuthenticationStateChanged?.Invoke(this, EventArgs.Empty);
                }
            }

            return _authenticationState;
        }
    }
}
