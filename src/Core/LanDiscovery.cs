/*
 * Finds and announces devices on the local IPv4 network using JSON UDP datagrams broadcast on a
 * fixed port. Start binds one shared socket and runs two background loops. The receive loop
 * answers DISCOVER queries with this device's details and turns other devices' DEVICE messages
 * into DeviceFound events. The beacon loop broadcasts queries and periodic announcements and
 * expires peers not heard from for five seconds, raising DeviceLost. Both loops share the
 * _lastSeen map under _sync, and the advertise and discover flags choose which roles run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Zero.Windows.Core
{
    public sealed class LanDiscovery : IDisposable
    {
        private const int DiscoveryPort = 45454;
        /// <summary>
        /// Peers must send this exact protocol value; datagrams carrying anything else are dropped.
        /// </summary>
        private const string Protocol = "ZERO_DISCOVERY_V1";

        private readonly string _deviceId;
        /// <summary>
        /// Delegates rather than values, so each announcement reports the current port and trusted
        /// list.
        /// </summary>
        private readonly Func<int> _signalPort;
        private readonly Func<IEnumerable<string>> _trustedIds;
        private readonly bool _advertise;
        private readonly bool _discover;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Peer id mapped to the UTC time of its latest DEVICE message; the beacon loop uses it to
        /// expire peers.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastSeen = new Dictionary<string, DateTime>();
        private readonly object _sync = new object();
        private CancellationTokenSource _cts;
        private UdpClient _udp;

        public event Action<CastDevice> DeviceFound;
        public event Action<string> DeviceLost;

        public LanDiscovery(string deviceId, Func<int> signalPort, Func<IEnumerable<string>> trustedIds, bool advertise, bool discover)
        {
            _deviceId = deviceId;
            _signalPort = signalPort;
            _trustedIds = trustedIds;
            _advertise = advertise;
            _discover = discover;
        }

        public void Start()
        {
            // Repeated calls do nothing while running. Dispose nulls _cts, so a later Start builds
            // a new socket. Before Start, sends do nothing because _udp is null.
            if (_cts != null) return;
            _cts = new CancellationTokenSource();
            _udp = new UdpClient(AddressFamily.InterNetwork);
            _udp.ExclusiveAddressUse = false;
            // Address reuse is set before Bind so other sockets on this machine can share the
            // discovery port.
            _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _udp.EnableBroadcast = true;
            _udp.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
            // Both loops observe the same token, and events are raised on these background
            // threads.
            Task.Run(() => ReceiveLoop(_cts.Token));
            Task.Run(() => BeaconLoop(_cts.Token));
        }

        public void Refresh()
        {
            if (_discover) SendDiscover();
            if (_advertise) SendAnnouncement();
        }

        private async Task ReceiveLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                var pauseAfterSocketError = false;
                try
                {
                    var result = await _udp.ReceiveAsync().ConfigureAwait(false);
                    // Malformed JSON or a non-object payload throws and is skipped by the general
                    // catch below.
                    var payload = _json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(result.Buffer));
                    if (WireProtocol.StringValue(payload, "protocol") != Protocol) continue;
                    var type = WireProtocol.StringValue(payload, "type");
                    if (type == "DISCOVER")
                    {
                        // The reply is unicast to the asker's endpoint rather than broadcast.
                        if (_advertise) SendDevice(result.RemoteEndPoint);
                        continue;
                    }
                    if (type != "DEVICE" || !_discover) continue;
                    var id = WireProtocol.StringValue(payload, "deviceId");
                    // Broadcasts loop back to the sender, so messages carrying this device's own
                    // id are ignored.
                    if (string.IsNullOrWhiteSpace(id) || id == _deviceId) continue;
                    int port;
                    if (!int.TryParse(WireProtocol.StringValue(payload, "signalPort"), out port) || port <= 0 || port > 65535) continue;
                    // A missing field yields an empty string and an empty list. CanQuickCast is
                    // true only if this device's id appears exactly in the list.
                    var trusted = WireProtocol.StringValue(payload, "trustedRequesters").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    // Locked because RemoveStaleDevices reads and prunes the map from the beacon
                    // loop.
                    lock (_sync) _lastSeen[id] = DateTime.UtcNow;
                    // Raised for every DEVICE message, so handlers receive repeats for devices
                    // they already know.
                    DeviceFound?.Invoke(new CastDevice
                    {
                        Id = id,
                        Name = WireProtocol.StringValue(payload, "deviceName", "Zero device"),
                        Address = result.RemoteEndPoint.Address.ToString(),
                        Port = port,
                        CanQuickCast = trusted.Contains(_deviceId),
                        Platform = WireProtocol.StringValue(payload, "platform", "ANDROID"),
                        LastSeenUtc = DateTime.UtcNow
                    });
                }
                catch (ObjectDisposedException) { break; }
                catch (SocketException)
                {
                    pauseAfterSocketError = true;
                }
                catch { }

                // Socket errors wait 250 ms before retrying so a persistent failure does not spin
                // the thread.
                if (pauseAfterSocketError && !token.IsCancellationRequested)
                {
                    await Task.Delay(250).ConfigureAwait(false);
                }
            }
        }

        private async Task BeaconLoop(CancellationToken token)
        {
            var tick = 0;
            while (!token.IsCancellationRequested)
            {
                if (_discover) SendDiscover();
                // Announcements go out on every second pass, about every 1.4 s given the 700 ms
                // delay, while queries go out on every pass.
                if (_advertise && tick++ % 2 == 0) SendAnnouncement();
                RemoveStaleDevices();
                try { await Task.Delay(700, token).ConfigureAwait(false); }
                catch (TaskCanceledException) { break; }
            }
        }

        private void SendDiscover() { SendBroadcast(new Dictionary<string, object> { { "protocol", Protocol }, { "type", "DISCOVER" } }); }
        private void SendAnnouncement() { SendBroadcast(DevicePayload()); }
        private void SendDevice(IPEndPoint endpoint) { Send(DevicePayload(), endpoint); }
        private Dictionary<string, object> DevicePayload()
        {
            return new Dictionary<string, object>
            {
                { "protocol", Protocol },
                { "type", "DEVICE" },
                { "deviceId", _deviceId },
                { "deviceName", Environment.MachineName },
                { "signalPort", _signalPort() },
                { "trustedRequesters", string.Join(",", _trustedIds()) },
                { "platform", "WINDOWS" }
            };
        }
        private void SendBroadcast(Dictionary<string, object> payload)
        {
            foreach (var broadcast in BroadcastAddresses())
            {
                Send(payload, new IPEndPoint(broadcast, DiscoveryPort));
            }
        }
        private void Send(Dictionary<string, object> payload, IPEndPoint endpoint)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(_json.Serialize(payload));
                _udp?.Send(bytes, bytes.Length, endpoint);
            }
            catch { }
        }
        private IEnumerable<IPAddress> BroadcastAddresses()
        {
            // Starts with the limited broadcast address and adds each interface's subnet
            // broadcast; the set removes duplicates.
            var result = new HashSet<IPAddress> { IPAddress.Broadcast };
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (var address in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (address.Address.AddressFamily != AddressFamily.InterNetwork || address.IPv4Mask == null) continue;
                        var ip = address.Address.GetAddressBytes();
                        var mask = address.IPv4Mask.GetAddressBytes();
                        var broadcast = new byte[4];
                        for (var i = 0; i < 4; i++) broadcast[i] = (byte)(ip[i] | ~mask[i]);
                        result.Add(new IPAddress(broadcast));
                    }
                }
            }
            catch { }
            return result;
        }
        private void RemoveStaleDevices()
        {
            List<string> stale;
            lock (_sync)
            {
                // A peer expires after 5 s of silence; with checks every 700 ms, DeviceLost fires
                // within about 5.7 s.
                stale = _lastSeen.Where(x => DateTime.UtcNow - x.Value > TimeSpan.FromSeconds(5)).Select(x => x.Key).ToList();
                foreach (var id in stale) _lastSeen.Remove(id);
            }
            // Events are raised after the lock is released, so handlers run without holding _sync.
            foreach (var id in stale) DeviceLost?.Invoke(id);
        }

        public void Dispose()
        {
            // Cancel comes first so the loops see cancellation; closing the socket then ends a
            // pending receive.
            _cts?.Cancel();
            _udp?.Close();
            _udp?.Dispose();
            _cts?.Dispose();
            _cts = null;
            _udp = null;
        }
    }
}
