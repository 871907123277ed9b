/*
 * Exercises LanDiscovery over loopback UDP. A peer socket sends hand-built JSON discovery payloads
 * to the discovery port and reads any reply, while DeviceFound events land in a blocking queue
 * that each test waits on with a timeout. Every LanDiscovery is started through Start and disposed
 * by its using block before the next one starts, since all of them use the one port. Parallel test
 * runs are switched off for the whole assembly, which also keeps StubServer's process-wide
 * XDG_DATA_HOME change from overlapping.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;
using Zero.Windows.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zero.Windows.Tests
{
    /// <summary>Runs only inside test.sh's network namespace: LanDiscovery broadcasts on every interface.</summary>
    public class LanDiscoveryTests
    {
        private const string Me = "windows-me";
        private static readonly IPEndPoint DiscoveryEndpoint = new IPEndPoint(IPAddress.Loopback, 45454);
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Bound to port 0, so the OS picks a free loopback port; replies to this socket's sends
        /// come back here.
        /// </summary>
        private readonly UdpClient _peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly BlockingCollection<CastDevice> _found = new BlockingCollection<CastDevice>();

        private LanDiscovery Start(bool advertise, bool discover)
        {
            // Signal port and trusted requesters are passed as callbacks; the DISCOVER test
            // expects them in the reply as 5555 and the comma-joined "phone-a,phone-b".
            var discovery = new LanDiscovery(Me, () => 5555, () => new[] { "phone-a", "phone-b" }, advertise, discover);
            // Subscribed before Start, so a device reported as soon as listening begins still
            // reaches the queue.
            discovery.DeviceFound += _found.Add;
            discovery.Start();
            return discovery;
        }

        /// <summary>
        /// port is an object so tests can send out-of-range numbers; trusted is a comma-separated
        /// list of requester ids.
        /// </summary>
        private static Dictionary<string, object> Payload(string type, string id = null, object port = null, string trusted = "", string protocol = "ZERO_DISCOVERY_V1")
        {
            return new Dictionary<string, object>
            {
                { "protocol", protocol }, { "type", type }, { "deviceId", id }, { "deviceName", "Phone " + id },
                { "signalPort", port }, { "trustedRequesters", trusted }, { "platform", "ANDROID" }
            };
        }

        private void Send(Dictionary<string, object> payload)
        {
            var bytes = Encoding.UTF8.GetBytes(Json.Serialize(payload));
            _peer.Send(bytes, bytes.Length, DiscoveryEndpoint);
        }

        private Dictionary<string, object> Receive(int timeoutMs)
        {
            // With a timeout set, Receive throws SocketException when nothing arrives, which the
            // silent-instance check relies on.
            _peer.Client.ReceiveTimeout = timeoutMs;
            var from = new IPEndPoint(IPAddress.Any, 0);
            return Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(_peer.Receive(ref from)));
        }

        private CastDevice Next()
        {
            Assert.True(_found.TryTake(out var device, 5000), "no DeviceFound");
            return device;
        }

        [Fact]
        public void DeviceFoundCarriesThePeerAndWhetherItTrustsThisDevice()
        {
            using (Start(advertise: false, discover: true))
            {
                // phone-1 lists this device's id among its trusted requesters, so it should come
                // out with CanQuickCast true; phone-2 does not, so it should come out false.
                Send(Payload("DEVICE", "phone-1", 5000, "other," + Me));
                Send(Payload("DEVICE", "phone-2", 5001, "other"));
                var trusting = Next();
                Assert.Equal(new object[] { "phone-1", "Phone phone-1", "127.0.0.1", 5000, "ANDROID", true },
                    new object[] { trusting.Id, trusting.Name, trusting.Address, trusting.Port, trusting.Platform, trusting.CanQuickCast });
                var other = Next();
                Assert.Equal("phone-2", other.Id);
                Assert.False(other.CanQuickCast);
            }
        }

        [Fact]
        public void AnAdvertisingInstanceAnswersDiscoverAndAQuietOneStaysSilent()
        {
            using (Start(advertise: true, discover: false))
            {
                Send(Payload("DISCOVER"));
                var reply = Receive(5000);
                Assert.Equal("DEVICE", reply["type"]);
                Assert.Equal(Me, reply["deviceId"]);
                Assert.Equal(5555, reply["signalPort"]);
                Assert.Equal("phone-a,phone-b", reply["trustedRequesters"]);
                Assert.Equal("WINDOWS", reply["platform"]);
            }
            using (Start(advertise: false, discover: true))
            {
                Send(Payload("DISCOVER"));
                // A discover-only instance must not answer, so the 1 s read times out.
                Assert.Throws<SocketException>(() => Receive(1000));
            }
        }

        [Fact]
        public void OwnIdBadPortsOtherProtocolsAndDevicesWhileNotDiscoveringAreIgnored()
        {
            using (Start(advertise: false, discover: true))
            {
                // Own id, ports 0 and 65536, and the V0 protocol must all be dropped; phone-ok, at
                // the highest valid port, has to be the first device found.
                Send(Payload("DEVICE", Me, 5000));
                Send(Payload("DEVICE", "phone-zero", 0));
                Send(Payload("DEVICE", "phone-big", 65536));
                Send(Payload("DEVICE", "phone-old", 5000, protocol: "ZERO_DISCOVERY_V0"));
                Send(Payload("DEVICE", "phone-ok", 65535));
                Assert.Equal("phone-ok", Next().Id);
            }
            using (Start(advertise: true, discover: false))
            {
                Send(Payload("DEVICE", "phone-1", 5000));
                Send(Payload("DISCOVER"));
                // Waiting for the DISCOVER reply gives the earlier DEVICE packet time to be
                // handled before the queue is checked empty.
                Receive(5000);
                Assert.Empty(_found);
            }
        }

        [Fact]
        public void ADeviceNotSeenForFiveSecondsIsLost()
        {
            var lost = new BlockingCollection<string>();
            using (var discovery = Start(advertise: false, discover: true))
            {
                discovery.DeviceLost += lost.Add;
                Send(Payload("DEVICE", "phone-1", 5000));
                Next();
                // DeviceLost must not fire within 4.5 s of discovery, but must fire within the
                // next 3 s.
                Assert.False(lost.TryTake(out _, 4500));
                Assert.True(lost.TryTake(out var id, 3000));
                Assert.Equal("phone-1", id);
            }
        }
    }
}
