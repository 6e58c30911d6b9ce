/*
 * Runs a desktop console that hosts, advertises or finds an ElraTro LAN server, depending on a
 * deployment mode saved in settings. The constructor subscribes to discovery and client-registry
 * events. InitializeAsync restores the saved mode, mirrors the current host state, and then starts
 * either the UDP beacon or discovery. Server commands restart the embedded host and broadcast an
 * advertisement on UDP port 37749, which client discovery listens on. Client commands probe a
 * target, persist the chosen server URL and validate pairing codes. Event handlers post their work
 * to the Avalonia UI thread before touching the bound collections.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Core.Lan;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Host;
using ElraTro.Desktop.App.Infrastructure;

namespace ElraTro.Desktop.App.ViewModels
{
    /// <summary>
    /// Central Server Console ViewModel controlling the ElraTro LAN Server lifecycle,
    /// subnet discovery beacon, and connected client registry.
    /// </summary>
    public partial class ServerConsoleViewModel : ViewModelBase
    {
        private readonly IEmbeddedHostManager _hostManager;
        private readonly ILanDiscoveryService _discoveryService;
        private readonly ILanPairingService _pairingService;
        private readonly ILanClientRegistry _clientRegistry;
        private readonly ISettingsStore _settings;

        /// <summary>
        /// Raised only by the Close command; with no subscriber the null-conditional skips the
        /// call.
        /// </summary>
        public event Action? RequestClose;

        // --- Observable Properties ---
        [ObservableProperty]
        private LanDeploymentMode _deploymentMode;

        [ObservableProperty]
        private bool _isServerRunning;

        /// <summary>
        /// Passed to StartAsync and advertised in the beacon; InitializeAsync overwrites it with
        /// the host's port when the host is already running.
        /// </summary>
        [ObservableProperty]
        private int _serverPort = 5443;

        /// <summary>
        /// Placeholder until StartServerAsync stores the URL returned by StartAsync, or
        /// InitializeAsync copies BaseUrl.
        /// </summary>
        [ObservableProperty]
        private string _serverUrl = "http://127.0.0.1:5178";

        [ObservableProperty]
        private string _localIpAddresses = "127.0.0.1";

        /// <summary>
        /// Passed to StartAsync; switching to LanServer mode forces it to true, and the fallback
        /// mode forces it to false.
        /// </summary>
        [ObservableProperty]
        private bool _listenOnAllInterfaces = true;

        [ObservableProperty]
        private string _currentPairingCode = "------";

        [ObservableProperty]
        private string _pairingCodeStatus = "Click 'Generate Code' to issue a 6-digit pairing code";

        // Client Mode Observable Properties
        [ObservableProperty]
        private string _targetServerHost = "127.0.0.1";

        /// <summary>
        /// Set by hand or by ConnectToSelectedServer, and read by ProbeTargetServerAsync; the host
        /// is also recorded as the IpAddress of a client paired here.
        /// </summary>
        [ObservableProperty]
        private int _targetServerPort = 5443;

        [ObservableProperty]
        private bool _isDiscovering;

        /// <summary>
        /// Filled only by OnServerDiscovered on the UI thread and emptied at the start of each
        /// discovery scan.
        /// </summary>
        public ObservableCollection<LanServerAdvertisement> DiscoveredServers { get; } = new();

        [ObservableProperty]
        private LanServerAdvertisement? _selectedServer;

        [ObservableProperty]
        private string _clientMachineName = Environment.MachineName;

        [ObservableProperty]
        private string _clientPairingInput = string.Empty;

        /// <summary>
        /// UI copy of the registry; RefreshConnectedClients rebuilds it rather than the commands
        /// editing it directly.
        /// </summary>
        public ObservableCollection<LanConnectedClient> ConnectedClients { get; } = new();

        [ObservableProperty]
        private LanConnectedClient? _selectedClient;

        [ObservableProperty]
        private string _statusMessage = "Ready.";

        [ObservableProperty]
        private bool _isLoading;

        public ServerConsoleViewModel(
            IEmbeddedHostManager hostManager,
            ILanDiscoveryService discoveryService,
            ILanPairingService pairingService,
            ILanClientRegistry clientRegistry,
            ISettingsStore settings)
        {
            _hostManager = hostManager;
            _discoveryService = discoveryService;
            _pairingService = pairingService;
            _clientRegistry = clientRegistry;
            _settings = settings;

            // These handlers feed DiscoveredServers and ConnectedClients for the lifetime of the
            // view model.
            _discoveryService.ServerDiscovered += OnServerDiscovered;
            _clientRegistry.ClientConnected += OnClientConnected;
            _clientRegistry.ClientDisconnected += OnClientDisconnected;
        }

        public Task InitializeAsync()
        {
            // The mode is stored as an int under "DeploymentMode" and falls back to 0 when nothing
            // is saved; here it is cast straight to the enum.
            var savedMode = _settings.Get("DeploymentMode", 0);
            DeploymentMode = (LanDeploymentMode)savedMode;

            // Mirrors a host that is already running, so the console shows its real port, URL and
            // binding instead of the field defaults.
            IsServerRunning = _hostManager.IsRunning;
            if (_hostManager.IsRunning)
            {
                ServerPort = _hostManager.Port;
                ServerUrl = _hostManager.BaseUrl;
                ListenOnAllInterfaces = _hostManager.IsListeningOnAllInterfaces;
            }

            var ips = _discoveryService.GetLocalIPv4Addresses();
            LocalIpAddresses = string.Join(", ", ips);

            RefreshConnectedClients();

            if (DeploymentMode == LanDeploymentMode.LanServer && IsServerRunning)
            {
                // The task is discarded, so InitializeAsync returns without waiting for the beacon
                // or the scan to start.
                _ = StartBeaconAsync();
            }
            else if (DeploymentMode == LanDeploymentMode.LanClient)
            {
                _ = StartDiscoveryAsync();
            }

            return Task.CompletedTask;
        }

        // --- Server Commands ---

        [RelayCommand]
        public void Close() => RequestClose?.Invoke();

        [RelayCommand]
        public async Task StartServerAsync()
        {
            try
            {
                IsLoading = true;
                StatusMessage = $"Starting ElraTro LAN Server on port {ServerPort}...";

                // Stops any running host first so the new port and interface choice take effect;
                // the mode switch to loopback relies on this restart.
                if (_hostManager.IsRunning)
                {
                    await _hostManager.StopAsync();
                }

                var url = await _hostManager.StartAsync(ServerPort, null, ListenOnAllInterfaces);
                // Reads the state back from the host instead of assuming the start succeeded.
                IsServerRunning = _hostManager.IsRunning;
                ServerUrl = url;

                StatusMessage = $"Server running at {url} (Listening on {(ListenOnAllInterfaces ? "All LAN Interfaces" : "Loopback")}).";

                // The beacon runs only in LanServer mode; in other modes the server runs without
                // being advertised.
                if (DeploymentMode == LanDeploymentMode.LanServer)
                {
                    await StartBeaconAsync();
                }
            }
            catch (Exception ex)
            {
                // Failures from stopping, starting or the beacon all end here as status text, and
                // the finally block still clears IsLoading.
                StatusMessage = $"Failed to start server: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        public async Task StopServerAsync()
        {
            try
            {
                IsLoading = true;
                StatusMessage = "Stopping server...";

                // Broadcasting stops before the host does, so no advertisement goes out for a
                // server that is already down.
                await _discoveryService.StopBroadcastingAsync();
                await _hostManager.StopAsync();

                IsServerRunning = false;
                StatusMessage = "Server stopped.";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Failed to stop server: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        public void GeneratePairingCode()
        {
            // The code lives for five minutes, and its expiry is shown converted to local time,
            // for example "Valid until 14:05:00" for a code issued at 14:00:00 local.
            var code = _pairingService.GeneratePairingCode(TimeSpan.FromMinutes(5));
            CurrentPairingCode = code.Code;
            PairingCodeStatus = $"Active: {code.Code} (Valid until {code.ExpiresAtUtc.ToLocalTime():HH:mm:ss})";
            StatusMessage = $"Generated new pairing code: {code.Code}";
        }

        private async Task StartBeaconAsync()
        {
            var ips = _discoveryService.GetLocalIPv4Addresses();
            // A fresh advertisement is built on every call, and InstanceId is the first 8 of the
            // 32 hex digits that the GUID "N" format produces, so each beacon start gets a new id.
            var advertisement = new LanServerAdvertisement(
                ServerName: $"ElraTro Server ({Environment.MachineName})",
                HostName: Environment.MachineName,
                Port: ServerPort,
                Version: AppInfo.DisplayVersion,
                InstanceId: Guid.NewGuid().ToString("N")[..8],
                IsSecure: false,
                IPv4Addresses: ips,
                BroadcastTimeUtc: DateTimeOffset.UtcNow
            );

            // The port must match the one StartDiscoveryAsync listens on, or clients never see
            // this server.
            await _discoveryService.StartBroadcastingAsync(advertisement, 37749);
        }

        // --- Client Commands ---

        [RelayCommand]
        public async Task StartDiscoveryAsync()
        {
            try
            {
                IsDiscovering = true;
                StatusMessage = "Scanning local subnet for ElraTro servers via UDP beacon...";
                // The list is cleared before listening, so servers from an earlier scan do not
                // linger.
                DiscoveredServers.Clear();
                
                await _discoveryService.StartListeningAsync(37749);
            }
            catch (Exception ex)
            {
                StatusMessage = $"Discovery error: {ex.Message}";
            }
        }

        [RelayCommand]
        public async Task StopDiscoveryAsync()
        {
            IsDiscovering = false;
            await _discoveryService.StopListeningAsync();
            StatusMessage = "Discovery scan stopped.";
        }

        [RelayCommand]
        public async Task ProbeTargetServerAsync()
        {
            try
            {
                IsLoading = true;
                StatusMessage = $"Probing {TargetServerHost}:{TargetServerPort}...";
                
                // The boolean result only chooses between the online and unreachable messages, and
                // thrown errors are shown as probe errors.
                var reachable = await _discoveryService.ProbeServerAsync(TargetServerHost, TargetServerPort, 2000);
                
                StatusMessage = reachable 
                    ? $"Server at {TargetServerHost}:{TargetServerPort} is ONLINE and reachable!"
                    : $"Could not reach server at {TargetServerHost}:{TargetServerPort}. Check firewall or port.";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Probe error: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        public void ConnectToSelectedServer()
        {
            if (SelectedServer == null)
            {
                StatusMessage = "Please select a discovered server first.";
                return;
            }

            var targetHost = SelectedServer.IPv4Addresses.FirstOrDefault() ?? SelectedServer.HostName;
            TargetServerHost = targetHost;
            TargetServerPort = SelectedServer.Port;

            var constructedUrl = $"http://{targetHost}:{SelectedServer.Port}";
            // Only persists the URL under "LanServerUrl"; no connection is opened here.
            _settings.Set("LanServerUrl", constructedUrl);

            StatusMessage = $"Target configured: {SelectedServer.ServerName} at {constructedUrl}";
        }

        [RelayCommand]
        public void SubmitPairingCode()
        {
            // Blank or whitespace input is rejected before the pairing service is called; any
            // other format check is left to ValidatePairingCode.
            if (string.IsNullOrWhiteSpace(ClientPairingInput))
            {
                StatusMessage = "Enter a 6-digit pairing code.";
                return;
            }

            // On success a client record is built with an 8-hex-digit id and TargetServerHost as
            // its address, registered, and shown straight away through the refresh below.
            if (_pairingService.ValidatePairingCode(ClientPairingInput, ClientMachineName))
            {
                StatusMessage = $"Pairing Approved! Successfully paired machine '{ClientMachineName}'.";
                
                var client = new LanConnectedClient(
                    Id: Guid.NewGuid().ToString("N")[..8],
                    MachineName: ClientMachineName,
                    IpAddress: TargetServerHost,
                    UserName: "LAN Operator",
                    ClientVersion: AppInfo.DisplayVersion,
                    ConnectedAtUtc: DateTimeOffset.UtcNow
                );
                _clientRegistry.RegisterClient(client);
                RefreshConnectedClients();
            }
            else
            {
                StatusMessage = "Invalid or expired pairing code. Please generate a new code on the Server Console.";
            }
        }

        [RelayCommand]
        public void DisconnectSelectedClient()
        {
            if (SelectedClient == null)
            {
                StatusMessage = "Select a connected client to disconnect.";
                return;
            }

            // Removes the client by id, then rebuilds the list from the registry.
            _clientRegistry.RemoveClient(SelectedClient.Id);
            RefreshConnectedClients();
            StatusMessage = $"Disconnected client: {SelectedClient.MachineName}";
        }

        [RelayCommand]
        public async Task SwitchDeploymentModeAsync(string modeIndexText)
        {
            // The command parameter arrives as text, and non-numeric or undefined values return
            // silently, e.g. "abc" fails parsing.
            if (!int.TryParse(modeIndexText, out var modeInt) || !Enum.IsDefined(typeof(LanDeploymentMode), modeInt))
                return;

            var mode = (LanDeploymentMode)modeInt;
            DeploymentMode = mode;
            // Saved as an int so that InitializeAsync restores the mode on the next start.
            _settings.Set("DeploymentMode", (int)mode);

            if (mode == LanDeploymentMode.LanServer)
            {
                // DeploymentMode is already set at this point, so StartServerAsync also starts the
                // beacon after it restarts the host on all interfaces.
                ListenOnAllInterfaces = true;
                await StartServerAsync();
                // StartServerAsync swallows its errors, so the running check keeps a failure
                // message from being overwritten.
                if (_hostManager.IsRunning)
                    StatusMessage = "Switched to LAN Server mode. Kestrel now accepting incoming LAN connections.";
            }
            else if (mode == LanDeploymentMode.LanClient)
            {
                // Stops advertising but leaves the host running.
                await _discoveryService.StopBroadcastingAsync();
                await StartDiscoveryAsync();
                StatusMessage = "Switched to LAN Client mode. Scanning for servers...";
            }
            else
            {
                await _discoveryService.StopBroadcastingAsync();
                await _discoveryService.StopListeningAsync();
                // Computed before the flag changes, so a restart happens only when a running host
                // is bound to all interfaces; a host already on loopback, or not running, is left
                // alone.
                var restartOnLoopback = _hostManager.IsRunning && _hostManager.IsListeningOnAllInterfaces;
                ListenOnAllInterfaces = false;
                if (restartOnLoopback)
                    await StartServerAsync();
                // The message is set when no restart was needed or the restart succeeded, so a
                // failed restart leaves StartServerAsync's error visible.
                if (!restartOnLoopback || _hostManager.IsRunning)
                    StatusMessage = "Switched to Standalone mode (local loopback).";
            }
        }

        private void RefreshConnectedClients()
        {
            // The list is rebuilt wholesale from GetActiveClients instead of being patched.
            ConnectedClients.Clear();
            var clients = _clientRegistry.GetActiveClients();
            foreach (var c in clients)
            {
                ConnectedClients.Add(c);
            }
        }

        private void OnServerDiscovered(LanServerAdvertisement adv)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // A server is skipped if its InstanceId matches an existing entry, or if the same
                // host and port are already listed. Because InstanceId changes on every beacon
                // start, the host-and-port check catches a restarted server, e.g. a second beacon
                // from HOST-A:5443 with a new id.
                if (!DiscoveredServers.Any(s => s.InstanceId == adv.InstanceId || (s.HostName == adv.HostName && s.Port == adv.Port)))
                {
                    DiscoveredServers.Add(adv);
                }
            });
        }

        private void OnClientConnected(LanConnectedClient client)
        {
            // Both registry handlers ignore their argument and rebuild the whole list on the UI
            // thread.
            Dispatcher.UIThread.Post(RefreshConnectedClients);
        }

        private void OnClientDisconnected(string clientId)
        {
            Dispatcher.UIThread.Post(RefreshConnectedClients);
        }
    }
}
