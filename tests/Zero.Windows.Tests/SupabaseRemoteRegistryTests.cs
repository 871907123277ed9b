/*
 * Drives SupabaseRemoteRegistry against a StubServer for each test, using only the registry's
 * public calls plus direct row inserts and reads to set up and check the stored state. The tests
 * cover deriving and claiming UIDs and searching presence. They also follow a cast request from
 * sending through accept or deny to trust and a session, and check signalling, ICE servers, app
 * configuration and the error messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Xunit;
using Zero.Windows.Core;

namespace Zero.Windows.Tests
{
    public class SupabaseRemoteRegistryTests
    {
        /// <summary>
        /// Assert.Throws requires exactly InvalidOperationException, not a subclass, and hands back
        /// its message so the tests can compare the registry's user-facing text.
        /// </summary>
        private static string Error(Action action) { return Assert.Throws<InvalidOperationException>(action).Message; }

        [Fact]
        public void UidComesFromTheCustomSuffixElseFromTheDeviceId()
        {
            var registry = new SupabaseRemoteRegistry();
            // The suffix is trimmed and upper-cased, and characters such as spaces and '!' are
            // dropped: " zero-my-pc _1! " becomes "MY-PC_1" after the existing "ZERO-" prefix is
            // kept once, giving "ZERO-MY-PC_1".
            Assert.Equal("ZERO-MY-PC_1", registry.UidForDevice("dev", " zero-my-pc _1! "));
            // With an empty suffix the device id is used: "a1b2-c3d4-e5f6" loses its hyphens and
            // is cut to ten characters, "A1B2C3D4E5".
            Assert.Equal("ZERO-A1B2C3D4E5", registry.UidForDevice("a1b2-c3d4-e5f6", ""));
            registry.CustomUidSuffix = "desk";
            // The one-argument overload takes the suffix from CustomUidSuffix.
            Assert.Equal("ZERO-DESK", registry.UidForDevice("a1b2-c3d4-e5f6"));
        }

        [Fact]
        public void AClaimedUidIsFoundByOthersRefusedToAnotherDeviceAndHidden()
        {
            using (new StubServer())
            {
                var registry = new SupabaseRemoteRegistry();
                // Claiming "alpha" returns the normalised UID; the extra device id list does not
                // stop the claim.
                Assert.Equal("ZERO-ALPHA", registry.ClaimUid("dev-a", "alpha", new[] { "dev-x" }));
                // The search text is trimmed and matched case-insensitively against the stored
                // UID.
                var found = registry.SearchDeviceByUid(" zero-alpha ", "dev-b");
                // A found device uses its UID as the address and this machine's name. It is marked
                // remote, and it cannot quick-cast because no trust exists yet.
                Assert.Equal(new object[] { "dev-a", "ZERO-ALPHA", Environment.MachineName, "WINDOWS", true, false },
                    new object[] { found.Id, found.Address, found.Name, found.Platform, found.IsRemote, found.CanQuickCast });
                // The same UID in different case counts as taken once another device owns it.
                Assert.Equal("This UID is already in use on another device.", Error(() => registry.ClaimUid("dev-b", "Alpha", new string[0])));
                registry.HidePublicPresence("dev-a");
                // After hiding, the device is no longer returned by a search.
                Assert.Null(registry.SearchDeviceByUid("ZERO-ALPHA", "dev-b"));
            }
        }

        [Fact]
        public void SearchSkipsOwnAndStaleDevicesAndNeedsAUid()
        {
            using (var server = new StubServer())
            {
                var registry = new SupabaseRemoteRegistry();
                registry.ClaimUid("dev-a", "alpha", new string[0]);
                // A row last seen three minutes ago is treated as stale.
                server.Insert("zero_devices", new { device_id = "dev-old", uid = "ZERO-OLD", last_seen = StubServer.MinutesAgo(3) });
                // A device searching for its own UID gets null.
                Assert.Null(registry.SearchDeviceByUid("ZERO-ALPHA", "dev-a"));
                Assert.Null(registry.SearchDeviceByUid("ZERO-OLD", "dev-b"));
                Assert.Equal("Enter a UID to search.", Error(() => registry.SearchDeviceByUid("  ", "dev-b")));
            }
        }

        [Fact]
        public void PresenceAndSearchKeepGregorianTimesUnderAThaiCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // Thai culture formats dates with the Buddhist calendar by default, so
            // culture-sensitive formatting would shift the year. This test expects stored and
            // parsed times to stay Gregorian.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("th-TH");
            try
            {
                using (var server = new StubServer())
                {
                    new SupabaseRemoteRegistry().ClaimUid("dev-a", "alpha", new string[0]);
                    var lastSeen = (string)server.Rows("zero_devices", "device_id=eq.dev-a")[0]["last_seen"];
                    // An ordinal comparison with a stamp one minute in the future fails if
                    // last_seen was written with a shifted year.
                    Assert.True(string.CompareOrdinal(lastSeen, StubServer.MinutesAgo(-1)) < 0, lastSeen);
                    server.Insert("zero_devices", new { device_id = "dev-new", uid = "ZERO-NEW", last_seen = StubServer.MinutesAgo(1) });
                    Assert.Equal("dev-new", new SupabaseRemoteRegistry().SearchDeviceByUid("ZERO-NEW", "dev-b").Id);
                }
            }
            finally
            {
                // The culture is restored so later tests on this thread are unaffected.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AcceptedRequestTrustsTheRequesterAndStartsASession()
        {
            using (var server = new StubServer())
            {
                var caster = new SupabaseRemoteRegistry { CustomUidSuffix = "alpha" };
                var viewer = new SupabaseRemoteRegistry();
                // Before the caster has refreshed its presence, a request fails as offline; the
                // message carries more text after this prefix.
                Assert.StartsWith("Remote device is offline.", Error(() => viewer.SendRemoteCastRequest("dev-a", "ZERO-ALPHA", "dev-b", false, true, 720, 60)));
                // Refresh registers dev-a under the "alpha" suffix, so "ZERO-ALPHA" becomes
                // reachable.
                caster.Refresh("dev-a", new string[0]);
                var first = viewer.SendRemoteCastRequest("dev-a", "zero-alpha", "dev-b", false, true, 720, 60);
                var second = viewer.SendRemoteCastRequest("dev-a", "zero-alpha", "dev-b", true, false, 999, 50);
                // Sending a second request from the same viewer to the same caster marks the
                // earlier one expired.
                Assert.Equal("expired", server.Rows("zero_remote_requests", "id=eq." + first).Single()["status"]);
                var request = caster.FetchPendingRequests("dev-a").Single();
                // The pending request carries a requester UID derived from "dev-b". Of the second
                // request's values, 999 comes back as 1080 and 50 as 30.
                Assert.Equal(new object[] { second, "dev-b", "ZERO-DEVB", true, 1080, 30 },
                    new object[] { request.Id, request.RequesterId, request.RequesterUid, request.RemoteControlRequested, request.RequestedResolution, request.RequestedFps });
                // A pending request alone does not grant quick cast.
                Assert.False(viewer.SearchDeviceByUid("ZERO-ALPHA", "dev-b").CanQuickCast);

                // Accepting clears the request from pending and records trust for the
                // viewer–caster pair in both the check and the trusted list.
                caster.RespondToRemoteRequest(request, "dev-a", true);
                Assert.Empty(caster.FetchPendingRequests("dev-a"));
                Assert.True(viewer.IsRemoteQuickCastTrusted("dev-b", "dev-a"));
                Assert.True(viewer.SearchDeviceByUid("ZERO-ALPHA", "dev-b").CanQuickCast);
                var trusted = viewer.FetchTrustedRemoteDevices("dev-b").Single();
                Assert.Equal(new object[] { "dev-a", "ZERO-ALPHA", true }, new object[] { trusted.Id, trusted.Address, trusted.CanQuickCast });

                var session = caster.CreateSession(request, "dev-a");
                // A session is found either by its request id or by the viewer and caster device
                // pair.
                var found = viewer.FindSession(second, null, null);
                Assert.Equal(new[] { session.Id, second, "dev-b", "dev-a" }, new[] { found.Id, found.RequestId, found.ViewerDeviceId, found.CasterDeviceId });
                Assert.Equal(session.Id, viewer.FindSession(null, "dev-b", "dev-a").Id);
                caster.UpdateSessionStatus(session.Id, "active");
                Assert.Equal("active", server.Rows("zero_remote_sessions", "id=eq." + session.Id).Single()["status"]);
            }
        }

        [Fact]
        public void DeniedRequestTrustsNobody()
        {
            using (new StubServer())
            {
                var registry = new SupabaseRemoteRegistry();
                registry.ClaimUid("dev-a", "alpha", new string[0]);
                registry.SendRemoteCastRequest("dev-a", "ZERO-ALPHA", "dev-c", false, false, 1440, 45);
                registry.RespondToRemoteRequest(registry.FetchPendingRequests("dev-a").Single(), "dev-a", false);
                Assert.Empty(registry.FetchPendingRequests("dev-a"));
                // The three-argument overload also passes the requester's UID; after a denial no
                // trust exists by any path.
                Assert.False(registry.IsRemoteQuickCastTrusted("dev-c", "dev-a", "ZERO-DEVC"));
                Assert.Empty(registry.FetchTrustedRemoteDevices("dev-c"));
            }
        }

        [Fact]
        public void SignalsArriveIntactUntilConsumedAndIceServersCarryCredentials()
        {
            using (new StubServer())
            {
                var registry = new SupabaseRemoteRegistry();
                registry.SendSignal("session-1", "dev-a", "dev-b", "offer", new Dictionary<string, object> { { "sdp", "v=0" }, { "index", 2 } });
                registry.SendSignal("session-1", "dev-b", "dev-a", "answer", new Dictionary<string, object>());
                // Only signals addressed to dev-b are returned, so the answer sent to dev-a is
                // excluded.
                var signal = registry.FetchSignals("session-1", "dev-b").Single();
                Assert.Equal("offer", signal.Type);
                // The payload round-trips with its value types, so the integer 2 must still
                // compare equal.
                Assert.Equal(new Dictionary<string, object> { { "sdp", "v=0" }, { "index", 2 } }, signal.Payload);
                registry.ConsumeSignal(signal.Id);
                // A consumed signal is not fetched again.
                Assert.Empty(registry.FetchSignals("session-1", "dev-b"));

                var ice = registry.FetchIceServers("dev-b").Single();
                Assert.Equal(new[] { "turn:127.0.0.1:3478" }, ice.Urls);
                // The TURN username ends with the requesting device id.
                Assert.EndsWith(":dev-b", ice.Username);
                Assert.NotEmpty(ice.Credential);
            }
        }

        [Fact]
        public void AvailabilityReadsTheConfigRowWithItsLimits()
        {
            using (var server = new StubServer())
            {
                // With no config row the app reads as enabled.
                Assert.True(new SupabaseRemoteRegistry().FetchAppAvailability().Enabled);
                server.Insert("zero_app_config", new { id = "global", app_enabled = false, message = "Back soon", lan_cast_enabled = false, default_resolution_height = 1080 });
                server.Insert("zero_cast_session_limits", new { id = "global", session_limit_minutes = 45 });
                server.Insert("zero_cast_daily_limits", new { id = "global", daily_limit_minutes = 120, reset_hours = 0 });
                var availability = new SupabaseRemoteRegistry().FetchAppAvailability();
                // Fields absent from the rows fall back to defaults: remote cast on, 30 fps and
                // the "Zero Cast" title. A reset_hours of 0 comes back as 1.
                Assert.Equal(new object[] { false, "Back soon", false, true, 1080, 30, 45, 120, 1, "Zero Cast" },
                    new object[] { availability.Enabled, availability.Message, availability.LanCastEnabled, availability.RemoteCastEnabled, availability.DefaultResolutionHeight,
                        availability.DefaultFramesPerSecond, availability.SessionLimitMinutes, availability.DailyLimitMinutes, availability.DailyLimitResetHours, availability.LimitResetPopupTitle });
            }
            using (new StubServer(configured: false))
            {
                // Even without configuration, availability reports enabled rather than throwing.
                Assert.True(new SupabaseRemoteRegistry().FetchAppAvailability().Enabled);
            }
        }

        [Fact]
        public void UnconfiguredOrWrongKeyGivesTheRegistrysMessages()
        {
            using (new StubServer(configured: false))
            {
                var registry = new SupabaseRemoteRegistry();
                // Without configuration, presence and search calls fail with the same message.
                Assert.Equal("Remote sync is not configured.", Error(() => registry.Refresh("dev-a", new string[0])));
                Assert.Equal("Remote sync is not configured.", Error(() => registry.SearchDeviceByUid("ZERO-A", "dev-b")));
            }
            using (new StubServer(key: "wrong-key"))
            {
                // A server rejecting the key produces the access-denied message.
                Assert.Equal("Remote sync access denied.", Error(() => new SupabaseRemoteRegistry().Refresh("dev-a", new string[0])));
            }
        }
    }
}
