/*
 * Registers this machine with a hosted REST backend and runs remote casting through it: UID
 * lookup, cast requests and their approval, trust records, sessions, WebRTC signalling rows, ICE
 * server credentials and app-wide settings. Every call builds an HttpWebRequest through
 * CreateRequest, which adds the loaded URL and key. It may write a JSON body with WriteBody and
 * reads the reply with ReadOrThrow, which turns HTTP error responses into
 * InvalidOperationException with a short message. Connection settings are loaded once, in the
 * constructor, from an embedded resource or one of two JSON files. Replies are parsed as lists of
 * string-keyed dictionaries and read through the Text, Bool and Integer helpers, so absent or
 * malformed fields fall back to defaults. A remote cast runs SendRemoteCastRequest on the
 * requester, then FetchPendingRequests and RespondToRemoteRequest on the target, then
 * CreateSession or FindSession, then SendSignal, FetchSignals and ConsumeSignal on both sides.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Zero.Windows.Core
{
    /// <summary>
    /// Each method makes its own HTTP round trips. The only settable state is CustomUidSuffix,
    /// which changes the UID that the one-argument UidForDevice returns and that every method built
    /// on it writes.
    /// </summary>
    public sealed class SupabaseRemoteRegistry
    {
        /// <summary>
        /// FetchAppAvailability uses this value when the config row has no non-blank website_url.
        /// </summary>
        internal const string DefaultWebsiteUrl = "https://www.product-site.example/";
        /// <summary>
        /// These table names are inserted into the /rest/v1 paths. FriendlyError also searches
        /// error bodies for TrustsTable.
        /// </summary>
        private const string DevicesTable = "zero_devices";
        private const string RequestsTable = "zero_remote_requests";
        private const string TrustsTable = "zero_remote_trusts";
        private const string SessionsTable = "zero_remote_sessions";
        private const string SignalsTable = "zero_webrtc_signals";
        private const string SessionLimitsTable = "zero_cast_session_limits";
        private const string DailyLimitsTable = "zero_cast_daily_limits";
        /// <summary>
        /// Loaded once in the constructor and never reloaded, so edits to the config files only
        /// take effect on a new instance.
        /// </summary>
        private readonly RemoteSupabaseConfig _config;
        /// <summary>
        /// One serializer is used for request bodies, for parsing replies and for the config
        /// loader.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        /// <summary>
        /// Empty means the UID is derived from the device id. Any other value is normalized by
        /// NormalizeUid before use.
        /// </summary>
        public string CustomUidSuffix { get; set; } = string.Empty;

        public SupabaseRemoteRegistry()
        {
            // Load swallows its own errors, so the constructor does not fail on missing or broken
            // config. An unconfigured instance shows up later through IsConfigured checks, and
            // only some methods make those checks.
            _config = RemoteSupabaseConfig.Load(_json);
        }

        /// <summary>
        /// Publishes presence with the UID built from CustomUidSuffix. It returns a new, empty
        /// list.
        /// </summary>
        public IList<CastDevice> Refresh(string localDeviceId, IEnumerable<string> trustedIds)
        {
            if (!_config.IsConfigured) throw new InvalidOperationException("Remote sync is not configured.");
            UpsertPresence(localDeviceId, trustedIds);
            return new List<CastDevice>();
        }

        public string UidForDevice(string localDeviceId)
        {
            return UidForDevice(localDeviceId, CustomUidSuffix);
        }

        /// <summary>
        /// NormalizeUid already adds "ZERO-" to any non-empty result, so the prefix is stripped and
        /// added back once. Example: " zero-ab c " normalizes to "ZERO-ABC", the suffix is "ABC"
        /// and the result is "ZERO-ABC".
        /// </summary>
        public string UidForDevice(string localDeviceId, string customUidSuffix)
        {
            var custom = NormalizeUid(customUidSuffix);
            var suffix = custom.StartsWith("ZERO-", StringComparison.Ordinal) ? custom.Substring(5) : custom;
            if (!string.IsNullOrWhiteSpace(suffix)) return "ZERO-" + suffix;

            // Without a custom suffix, the first ten letters or digits of the upper-cased device
            // id are used. Example: "a1b2-c3d4-e5f6-7890" gives "ZERO-A1B2C3D4E5". A null or empty
            // id gives just "ZERO-".
            var fallback = new string((localDeviceId ?? string.Empty).ToUpperInvariant().Where(char.IsLetterOrDigit).Take(10).ToArray());
            return "ZERO-" + fallback;
        }

        /// <summary>
        /// The claimed UID is written in the same upsert as presence. If the server reports a
        /// duplicate key on uid, ReadOrThrow throws "This UID is already in use on another device."
        /// and the UID is not returned.
        /// </summary>
        public string ClaimUid(string localDeviceId, string customUidSuffix, IEnumerable<string> trustedIds)
        {
            if (!_config.IsConfigured) throw new InvalidOperationException("Remote sync is not configured.");
            var claimedUid = UidForDevice(localDeviceId, customUidSuffix);
            UpsertPresence(localDeviceId, trustedIds, claimedUid);
            return claimedUid;
        }

        /// <summary>
        /// When the instance is unconfigured or the global row is missing, only Enabled is set and
        /// the other fields keep the defaults of AppAvailability. Errors from the main row request
        /// propagate to the caller.
        /// </summary>
        public AppAvailability FetchAppAvailability()
        {
            if (!_config.IsConfigured) return new AppAvailability { Enabled = true };

            var request = CreateRequest("/rest/v1/zero_app_config?select=*&id=eq.global&limit=1", "GET");
            var rows = _json.Deserialize<List<Dictionary<string, object>>>(ReadOrThrow(request)) ?? new List<Dictionary<string, object>>();
            if (rows.Count == 0) return new AppAvailability { Enabled = true };
            var row = rows[0];
            // These two requests run only after the global row exists. Each returns a default
            // limit object on any failure, so neither can make this method throw.
            var sessionLimits = FetchSessionLimits();
            var dailyLimits = FetchDailyLimits();
            // Absent fields fall back to the literals given here, for example 720 for resolution
            // and 30 for frames per second. These values are not passed through ClampResolution or
            // ClampFps.
            return new AppAvailability
            {
                Enabled = Bool(row, "app_enabled", true),
                Message = Text(row, "message") ?? "Zero is temporarily unavailable.",
                PopupEnabled = Bool(row, "popup_enabled", false),
                PopupTitle = Text(row, "popup_title") ?? "Zero Cast",
                PopupMessage = Text(row, "popup_message") ?? string.Empty,
                PopupVersion = Integer(row, "popup_version", 0),
                ForceUpdate = Bool(row, "force_update", false),
                MinimumVersionCode = Integer(row, "minimum_version_code", 1),
                UpdateUrl = Text(row, "update_url") ?? string.Empty,
                WebsiteUrl = NonBlank(Text(row, "website_url"), DefaultWebsiteUrl),
                RemoteCastEnabled = Bool(row, "remote_cast_enabled", true),
                LanCastEnabled = Bool(row, "lan_cast_enabled", true),
                AudioCastEnabled = Bool(row, "audio_cast_enabled", true),
                RemoteControlFeatureEnabled = Bool(row, "remote_control_feature_enabled", true),
                DefaultAdaptiveQuality = Bool(row, "default_adaptive_quality", false),
                DefaultResolutionHeight = Integer(row, "default_resolution_height", 720),
                DefaultFramesPerSecond = Integer(row, "default_frames_per_second", 30),
                SessionLimitMinutes = sessionLimits.SessionLimitMinutes,
                DailyLimitMinutes = dailyLimits.DailyLimitMinutes,
                DailyLimitResetHours = dailyLimits.ResetHours,
                LimitResetPopupEnabled = dailyLimits.ResetPopupEnabled,
                LimitResetPopupTitle = dailyLimits.ResetPopupTitle,
                LimitResetPopupMessage = dailyLimits.ResetPopupMessage,
                LimitResetPopupVersion = dailyLimits.ResetPopupVersion
            };
        }

        /// <summary>
        /// Negative minutes are raised to 0: a stored -5 gives 0. A missing row or any request or
        /// parse error returns a new default CastSessionLimitConfig.
        /// </summary>
        private CastSessionLimitConfig FetchSessionLimits()
        {
            try
            {
                var request = CreateRequest($"/rest/v1/{SessionLimitsTable}?select=*&id=eq.global&limit=1", "GET");
                var rows = _json.Deserialize<List<Dictionary<string, object>>>(ReadOrThrow(request)) ?? new List<Dictionary<string, object>>();
                if (rows.Count == 0) return new CastSessionLimitConfig();
                var row = rows[0];
                return new CastSessionLimitConfig
                {
                    SessionLimitMinutes = Math.Max(0, Integer(row, "session_limit_minutes", 0))
                };
            }
            catch
            {
                return new CastSessionLimitConfig();
            }
        }

        /// <summary>
        /// Minutes and popup version are floored at 0. reset_hours defaults to 24 and is floored at
        /// 1, so a stored 0 becomes 1. Any failure returns a new default CastDailyLimitConfig.
        /// </summary>
        private CastDailyLimitConfig FetchDailyLimits()
        {
            try
            {
                var request = CreateRequest($"/rest/v1/{DailyLimitsTable}?select=*&id=eq.global&limit=1", "GET");
                var rows = _json.Deserialize<List<Dictionary<string, object>>>(ReadOrThrow(request)) ?? new List<Dictionary<string, object>>();
                if (rows.Count == 0) return new CastDailyLimitConfig();
                var row = rows[0];
                return new CastDailyLimitConfig
                {
                    DailyLimitMinutes = Math.Max(0, Integer(row, "daily_limit_minutes", 0)),
                    ResetHours = Math.Max(1, Integer(row, "reset_hours", 24)),
                    ResetPopupEnabled = Bool(row, "reset_popup_enabled", false),
                    ResetPopupTitle = Text(row, "reset_popup_title") ?? "Zero Cast",
                    ResetPopupMessage = Text(row, "reset_popup_message") ?? string.Empty,
                    ResetPopupVersion = Math.Max(0, Integer(row, "reset_popup_version", 0))
                };
            }
            catch
            {
                return new CastDailyLimitConfig();
            }
        }

        /// <summary>
        /// Inserts or updates this device's row, keyed on device_id. Repeated calls refresh
        /// last_seen. SearchDeviceByUid and EnsureTargetOnline only see devices whose last_seen is
        /// within the past two minutes, so presence has to be refreshed at least that often to stay
        /// findable.
        /// </summary>
        private void UpsertPresence(string localDeviceId, IEnumerable<string> trustedIds, string claimedUid = null)
        {
            // Trusted ids are sent as one comma-joined string, and null becomes "". last_seen uses
            // the same UTC millisecond format as UtcNow so the server's time comparisons line up.
            var body = _json.Serialize(new[] { new Dictionary<string, object> {
                { "device_id", localDeviceId },
                { "uid", string.IsNullOrWhiteSpace(claimedUid) ? UidForDevice(localDeviceId) : claimedUid },
                { "device_name", Environment.MachineName },
                { "platform", "WINDOWS" },
                { "trusted_requesters", string.Join(",", trustedIds ?? Array.Empty<string>()) },
                { "last_seen", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture) }
            }});
            // The on_conflict column plus the merge-duplicates Prefer header turn the POST into an
            // upsert, so a second call for the same device_id does not fail as a duplicate.
            var request = CreateRequest($"/rest/v1/{DevicesTable}?on_conflict=device_id", "POST");
            request.Headers["Prefer"] = "resolution=merge-duplicates";
            WriteBody(request, body);
            ReadOrThrow(request);
        }

        /// <summary>
        /// The UID is only trimmed and upper-cased, not run through NormalizeUid, so it must match
        /// the stored uid exactly, including the "ZERO-" prefix. The method returns null when no
        /// recent row exists, when the row has no device_id, or when the match is this device
        /// itself.
        /// </summary>
        public CastDevice SearchDeviceByUid(string uid, string localDeviceId)
        {
            if (!_config.IsConfigured) throw new InvalidOperationException("Remote sync is not configured.");
            var cleanUid = CleanUidLikeAndroid(uid);
            if (string.IsNullOrWhiteSpace(cleanUid)) throw new InvalidOperationException("Enter a UID to search.");

            // The last_seen filter keeps out devices not refreshed in the past two minutes.
            var request = CreateRequest($"/rest/v1/{DevicesTable}?select=*&uid=eq.{Uri.EscapeDataString(cleanUid)}&last_seen=gt.{Uri.EscapeDataString(UtcMinutesAgo(2))}&limit=1", "GET");
            var rows = _json.Deserialize<List<Dictionary<string, object>>>(ReadOrThrow(request)) ?? new List<Dictionary<string, object>>();
            if (rows.Count == 0) return null;
            var row = rows[0];
            var id = Text(row, "device_id");
            if (string.IsNullOrWhiteSpace(id) || id == localDeviceId) return null;
            // The remote UID is stored in Address and Port is 0. Callers treat such devices by UID
            // rather than by network address.
            var remoteUid = Text(row, "uid") ?? cleanUid;
            return new CastDevice
            {
                Id = id,
                Name = Text(row, "device_name") ?? "Remote Zero device",
                Address = remoteUid,
                Port = 0,
                Platform = Text(row, "platform") ?? "REMOTE",
                CanQuickCast = SafeRemoteQuickCastTrusted(localDeviceId, id, UidForDevice(localDeviceId)),
                IsRemote = true,
                LastSeenUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Makes no IsConfigured check. Rows are ordered newest trust first. Rows with no target id
        /// or target uid are dropped. LastSeenUtc is the local time of this call, not a server
        /// value.
        /// </summary>
        public IList<CastDevice> FetchTrustedRemoteDevices(string requesterId)
        {
            var path = $"/rest/v1/{TrustsTable}?select=*&requester_id=eq.{Uri.EscapeDataString(requesterId)}&order=trusted_at.desc";
            var request = CreateRequest(path, "GET");
            var rows = _json.Deserialize<List<Dictionary<string, object>>>(ReadOrThrow(request)) ?? new List<Dictionary<string, object>>();
            return rows
                .Select(row => new CastDevice
                {
                    Id = Text(row, "target_device_id"),
                    Name = Text(row, "target_name") ?? "Remote Zero device",
                    Address = Text(row, "target_uid"),
                    Port = 0,
                    Platform = "REMOTE",
                    CanQuickCast = true,
                    IsRemote = true,
                    LastSeenUtc = DateTime.UtcNow
                })
                .Where(x => !string.IsNullOrWhiteSpace(x.Id) && !string.IsNullOrWhiteSpace(x.Address))
                .ToList();
        }

        /// <summary>
        /// Clears uid but keeps the row, so SearchDeviceByUid can no longer match this device. It
        /// returns silently when unconfigured or when the id is blank.
        /// </summary>
        public void HidePublicPresence(string localDeviceId)
        {
            if (!_config.IsConfigured || string.IsNullOrWhiteSpace(localDeviceId)) return;
            var request = CreateRequest($"/rest/v1/{DevicesTable}?device_id=eq.{Uri.EscapeDataString(localDeviceId)}", "PATCH");
            WriteBody(request, "{\"uid\":null}");
            ReadOrThrow(request);
        }

        /// <summary>
        /// The order of steps matters. The online check throws before anything is written. Older
        /// pending requests from this requester to this target are then marked expired, so only the
        /// new one stays pending. Finally the row is inserted. The returned id is the
        /// server-generated one, or "" if the reply held no rows.
        /// </summary>
        public string SendRemoteCastRequest(string targetDeviceId, string targetUid, string requesterId, bool remoteControlRequested, bool adaptiveQuality, int requestedResolution, int requestedFps)
        {
            EnsureTargetOnline(targetDeviceId);
            ExpirePendingRequests(requesterId, targetDeviceId);
            // Values outside the allowed sets are replaced, not rounded: 1000 becomes 1080 and 50
            // fps becomes 30.
            requestedResolution = ClampResolution(requestedResolution);
            requestedFps = ClampFps(requestedFps);
            var body = _json.Serialize(new[] { new Dictionary<string, object> {
                { "requester_id", requesterId },
                { "requester_uid", UidForDevice(requesterId) },
                { "requester_name", Environment.MachineName },
                { "target_device_id", targetDeviceId },
                { "target_uid", CleanUidLikeAndroid(targetUid) },
                { "remote_control_requested", remoteControlRequested },
                { "adaptive_quality", adaptiveQuality },
                { "requested_resolution", requestedResolution },
                { "requested_fps", requestedFps },
                { "status", "pending" }
            }});
            var request = CreateRequest($"/rest/v1/{RequestsTable}", "POST");
            // return=representation makes the server send back the inserted row, which is how the
            // new id is obtained.
            request.Headers["Prefer"] = "return=representation";
            WriteBody(request, body);
            var rows = _json.Deserialize<List<Dictionary<string, object>>>(ReadOrThrow(request));
            return rows != null && rows.Count > 0 ? Text(rows[0], "id") : string.Empty;
        }

        /// <summary>
        /// Returns requests addressed to this device that are still pending and were created in the
        /// last 15 minutes. At most five are returned, newest first. Rows without an id are
        /// dropped.
        /// </summary>
        public IList<RemoteCastRequest> FetchPendingRequests(string localDeviceId)
        {
            var path = $"/rest/v1/{RequestsTable}?select=*&target_device_id=eq.{Uri.EscapeDataString(localDeviceId)}&status=eq.pending&created_at=gt.{Uri.EscapeDataString(UtcMinutesAgo(15))}&order=created_at.desc&limit=5";
            var request = CreateRequest(path, "GET");
            var rows = _json.Deserialize<List<Dictionary<string, object>>>(ReadOrThrow(request)) ?? new List<Dictionary<string, object>>();
            return rows.Select(row => new RemoteCastRequest
            {
                Id = Text(row, "id"),
                RequesterId = Text(row, "requester_id"),
                RequesterUid = Text(row, "requester_uid"),
                RequesterName = Text(row, "requester_name") ?? "Remote Zero device",
                RemoteControlRequested = Bool(row, "remote_control_requested", false),
                AdaptiveQuality = Bool(row, "adaptive_quality", false),
                RequestedResolution = ClampResolution(Integer(row, "requested_resolution", 1080)),
                RequestedFps = ClampFps(Integer(row, "requested_fps", 30))
            }).Where(x => !string.IsNullOrWhiteSpace(x.Id)).ToList();
        }

        /// <summary>
        /// Returns true when any trust row links the requester to the target. Request and HTTP
        /// errors propagate. SafeRemoteQuickCastTrusted turns them into false.
        /// </summary>
        public bool IsRemoteQuickCastTrusted(string requesterId, string targetDeviceId, string requesterUid = "")
        {
            var cleanRequesterUid = CleanUidLikeAndroid(requesterUid);
            // With a UID, the or=(...) filter matches either the requester id or the requester
            // UID. A trust recorded under one id still matches after the other changes. A blank
            // UID falls back to matching the id alone.
            var requesterFilter = !string.IsNullOrWhiteSpace(cleanRequesterUid)
                ? $"or=(requester_id.eq.{Uri.EscapeDataString(requesterId)},requester_uid.eq.{Uri.EscapeDataString(cleanRequesterUid)})"
                : $"requester_id=eq.{Uri.EscapeDataString(requesterId)}";
            var path = $"/rest/v1/{TrustsTable}?select=requester_id&{requesterFilter}&target_device_id=eq.{Uri.EscapeDataString(targetDeviceId)}&limit=1";
            var request = CreateRequest(path, "GET");
            var rows = _json.Deserialize<List<Dictionary<string, object>>>(ReadOrThrow(request)) ?? new List<Dictionary<string, object>>();
            return rows.Count > 0;
        }

        private bool SafeRemoteQuickCastTrusted(string requesterId, string targetDeviceId, string requesterUid = "")
        {
            try
            {
                return IsRemoteQuickCastTrusted(requesterId, targetDeviceId, requesterUid);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The request status is patched first. If that fails, no trust row is written. remote.Id
        /// must not be null, since Uri.EscapeDataString rejects null.
        /// </summary>
        public void RespondToRemoteRequest(RemoteCastRequest remote, string localDeviceId, bool accepted)
        {
            var respond = CreateRequest($"/rest/v1/{RequestsTable}?id=eq.{Uri.EscapeDataString(remote.Id)}", "PATCH");
            WriteBody(respond, _json.Serialize(new Dictionary<string, object> { { "status", accepted ? "accepted" : "denied" }, { "responded_at", UtcNow() } }));
            ReadOrThrow(respond);
            // A denial only records the status. An acceptance also creates or refreshes a trust
            // row, so later requests from the same requester can be quick-cast.
            if (!accepted) return;

            // The upsert is keyed on requester and target, so accepting the same requester again
            // updates trusted_at instead of failing on a duplicate.
            var trust = CreateRequest($"/rest/v1/{TrustsTable}?on_conflict=requester_id,target_device_id", "POST");
            trust.Headers["Prefer"] = "resolution=merge-duplicates";
            WriteBody(trust, _json.Serialize(new[] { new Dictionary<string, object> {
                { "requester_id", remote.RequesterId },
                { "requester_uid", NormalizeUid(remote.RequesterUid ?? UidForDevice(remote.RequesterId)) },
                { "target_device_id", localDeviceId },
                { "target_uid", NormalizeUid(UidForDevice(localDeviceId)) },
                { "target_name", Environment.MachineName },
                { "trusted_at", UtcNow() }
            }}));
            ReadOrThrow(trust);
        }

        /// <summary>
        /// The session starts in status "starting" and the server returns the inserted row.
        /// rows.First() throws InvalidOperationException if the reply contained no rows.
        /// </summary>
        public RemoteSession CreateSession(RemoteCastRequest remote, string casterDeviceId)
        {
            var session = CreateRequest($"/rest/v1/{SessionsTable}", "POST");
            session.Headers["Prefer"] = "return=representation";
            WriteBody(session, _json.Serialize(new[] { new Dictionary<string, object> {
                { "request_id", remote.Id },
                { "viewer_device_id", remote.RequesterId },
                { "caster_device_id", casterDeviceId },
                { "viewer_uid", remote.RequesterUid ?? UidForDevice(remote.RequesterId) },
                { "caster_uid", UidForDevice(casterDeviceId) },
                { "status", "starting" }
            }}));
            var rows = _json.Deserialize<List<Dictionary<string, object>>>(ReadOrThrow(session)) ?? new List<Dictionary<string, object>>();
            return Session(rows.First());
        }

        /// <summary>
        /// A non-blank request id takes priority. Otherwise the newest session between this viewer
        /// and caster pair is used. Returns null when none exists.
        /// </summary>
        public RemoteSession FindSession(string requestId, string viewerId, string casterId)
        {
            var filter = !string.IsNullOrWhiteSpace(requestId)
                ? $"request_id=eq.{Uri.EscapeDataString(requestId)}"
                : $"viewer_device_id=eq.{Uri.EscapeDataString(viewerId)}&caster_device_id=eq.{Uri.EscapeDataString(casterId)}";
            var path = $"/rest/v1/{SessionsTable}?select=*&{filter}&order=created_at.desc&limit=1";
            var request = CreateRequest(path, "GET");
            var rows = _json.Deserialize<List<Dictionary<string, object>>>(ReadOrThrow(request)) ?? new List<Dictionary<string, object>>();
            return rows.Count == 0 ? null : Session(rows[0]);
        }

        /// <summary>
        /// The status text is sent as given. A value rejected by the server's status check produces
        /// "Remote session needs an update." through FriendlyError.
        /// </summary>
        public void UpdateSessionStatus(string sessionId, string status)
        {
            var request = CreateRequest($"/rest/v1/{SessionsTable}?id=eq.{Uri.EscapeDataString(sessionId)}", "PATCH");
            WriteBody(request, _json.Serialize(new Dictionary<string, object> { { "status", status }, { "updated_at", UtcNow() } }));
            ReadOrThrow(request);
        }

        /// <summary>
        /// The payload dictionary is serialized as a nested JSON object, and FetchSignals reads it
        /// back in the same form.
        /// </summary>
        public void SendSignal(string sessionId, string senderId, string receiverId, string type, Dictionary<string, object> payload)
        {
            var request = CreateRequest($"/rest/v1/{SignalsTable}", "POST");
            WriteBody(request, _json.Serialize(new[] { new Dictionary<string, object> {
                { "session_id", sessionId },
                { "sender_device_id", senderId },
                { "target_device_id", receiverId },
                { "signal_type", type },
                { "payload", payload }
            }}));
            ReadOrThrow(request);
        }

        /// <summary>
        /// Returns only unconsumed signals for this receiver in this session, oldest first so they
        /// are handled in send order, at most 20 per call. A signal is returned again until
        /// ConsumeSignal marks it.
        /// </summary>
        public IList<WebRtcSignal> FetchSignals(string sessionId, string receiverId)
        {
            var path = $"/rest/v1/{SignalsTable}?select=*&session_id=eq.{Uri.EscapeDataString(sessionId)}&target_device_id=eq.{Uri.EscapeDataString(receiverId)}&consumed_at=is.null&order=created_at.asc&limit=20";
            var request = CreateRequest(path, "GET");
            var rows = _json.Deserialize<List<Dictionary<string, object>>>(ReadOrThrow(request)) ?? new List<Dictionary<string, object>>();
            return rows.Select(row => new WebRtcSignal
            {
                Id = Text(row, "id"),
                Type = Text(row, "signal_type"),
                Payload = row.ContainsKey("payload") ? row["payload"] as Dictionary<string, object> : null
            }).Where(x => !string.IsNullOrWhiteSpace(x.Id)).ToList();
        }

        /// <summary>
        /// Setting consumed_at takes the signal out of the consumed_at=is.null filter in
        /// FetchSignals.
        /// </summary>
        public void ConsumeSignal(string id)
        {
            var request = CreateRequest($"/rest/v1/{SignalsTable}?id=eq.{Uri.EscapeDataString(id)}", "PATCH");
            WriteBody(request, _json.Serialize(new Dictionary<string, object> { { "consumed_at", UtcNow() } }));
            ReadOrThrow(request);
        }

        /// <summary>
        /// Posts to a server function instead of a table. The reply may be a bare array of servers
        /// or an object whose iceServers member holds that array. Anything else yields an empty
        /// list.
        /// </summary>
        public IList<RemoteIceServer> FetchIceServers(string deviceId)
        {
            var request = CreateRequest("/functions/v1/zero-turn-credentials", "POST");
            WriteBody(request, _json.Serialize(new Dictionary<string, object> { { "device_id", deviceId } }));
            var obj = _json.DeserializeObject(ReadOrThrow(request));
            var rows = obj as object[];
            // DeserializeObject returns JSON arrays as object[] and JSON objects as
            // Dictionary<string, object>, which is why these casts are used.
            if (rows == null && obj is Dictionary<string, object> d && d.TryGetValue("iceServers", out var nested)) rows = nested as object[];
            var servers = new List<RemoteIceServer>();
            foreach (var row in rows ?? Array.Empty<object>())
            {
                if (!(row is Dictionary<string, object> item)) continue;
                item.TryGetValue("urls", out var urlsObj);
                // urls may be a single string or an array. A non-array value becomes a one-item
                // list. Blank entries inside an array are removed.
                var urls = urlsObj as object[];
                var server = new RemoteIceServer
                {
                    Urls = urls == null
                        ? new List<string> { Convert.ToString(urlsObj) }
                        : urls.Select(Convert.ToString).Where(x => !string.IsNullOrWhiteSpace(x)).ToList(),
                    Username = Text(item, "username"),
                    Credential = Text(item, "credential") ?? Text(item, "password")
                };
                if (server.Urls.Count > 0) servers.Add(server);
            }
            return servers;
        }

        /// <summary>
        /// Skipped when either id is blank. Failures are swallowed so that a failed cleanup never
        /// blocks sending a new request.
        /// </summary>
        private void ExpirePendingRequests(string requesterId, string targetDeviceId)
        {
            if (string.IsNullOrWhiteSpace(requesterId) || string.IsNullOrWhiteSpace(targetDeviceId)) return;
            try
            {
                var request = CreateRequest($"/rest/v1/{RequestsTable}?requester_id=eq.{Uri.EscapeDataString(requesterId)}&target_device_id=eq.{Uri.EscapeDataString(targetDeviceId)}&status=eq.pending", "PATCH");
                WriteBody(request, "{\"status\":\"expired\"}");
                ReadOrThrow(request);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Throws when the id is blank or when the target has no presence row refreshed within the
        /// past two minutes. The message tells the user to open the app on that device.
        /// </summary>
        private void EnsureTargetOnline(string targetDeviceId)
        {
            if (string.IsNullOrWhiteSpace(targetDeviceId)) throw new InvalidOperationException("Remote device is unavailable.");
            var path = $"/rest/v1/{DevicesTable}?select=device_id&device_id=eq.{Uri.EscapeDataString(targetDeviceId)}&last_seen=gt.{Uri.EscapeDataString(UtcMinutesAgo(2))}&limit=1";
            var request = CreateRequest(path, "GET");
            var rows = _json.Deserialize<List<Dictionary<string, object>>>(ReadOrThrow(request)) ?? new List<Dictionary<string, object>>();
            if (rows.Count == 0) throw new InvalidOperationException("Remote device is offline. Open Zero Cast on that device and try again.");
        }

        /// <summary>
        /// Maps a session row. Only the id and the two device ids are read back, not the status.
        /// </summary>
        private static RemoteSession Session(IDictionary<string, object> row)
        {
            return new RemoteSession
            {
                Id = Text(row, "id"),
                RequestId = Text(row, "request_id"),
                ViewerDeviceId = Text(row, "viewer_device_id"),
                CasterDeviceId = Text(row, "caster_device_id")
            };
        }

        /// <summary>
        /// Formats times in UTC with milliseconds and a literal Z. The invariant culture keeps the
        /// digits and separators fixed on every locale.
        /// </summary>
        private static string UtcNow()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Example: called at 10:00:00.000 UTC with 2, it returns "…T09:58:00.000Z". Filters use it
        /// as a "newer than" cutoff.
        /// </summary>
        private static string UtcMinutesAgo(int minutes)
        {
            return DateTime.UtcNow.AddMinutes(-minutes).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Upper-cases and trims, strips one "ZERO-" prefix, keeps letters, digits, '-' and '_',
        /// caps the result at 24 characters and adds the prefix back. Example: "zero-ab_c!" gives
        /// "ZERO-AB_C". Input with nothing left to keep gives "".
        /// </summary>
        private static string NormalizeUid(string uid)
        {
            var value = (uid ?? string.Empty).Trim().ToUpperInvariant();
            if (value.StartsWith("ZERO-")) value = value.Substring(5);
            var clean = new string(value.Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_').Take(24).ToArray());
            return string.IsNullOrWhiteSpace(clean) ? string.Empty : "ZERO-" + clean;
        }

        /// <summary>
        /// Only trims and upper-cases. Unlike NormalizeUid it keeps every character and any
        /// existing prefix: " zero-ab " gives "ZERO-AB".
        /// </summary>
        private static string CleanUidLikeAndroid(string uid)
        {
            return (uid ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// The trailing '/' is trimmed so the paths, which start with '/', do not produce a double
        /// slash. Both connect and read/write are limited to 12 seconds. The key is sent in both
        /// the apikey and Authorization headers.
        /// </summary>
        private HttpWebRequest CreateRequest(string path, string method)
        {
            var request = (HttpWebRequest)WebRequest.Create(_config.Url.TrimEnd('/') + path);
            request.Method = method;
            request.Timeout = 12000;
            request.ReadWriteTimeout = 12000;
            request.ContentType = "application/json";
            request.Headers["apikey"] = _config.Key;
            request.Headers["Authorization"] = "Bearer " + _config.Key;
            return request;
        }

        /// <summary>
        /// ContentLength is set from the UTF-8 byte count rather than the character count, so
        /// non-ASCII text is not cut short. This has to run before ReadOrThrow calls GetResponse.
        /// </summary>
        private static void WriteBody(HttpWebRequest request, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            request.ContentLength = bytes.Length;
            using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Only WebExceptions that carry an HTTP response are turned into InvalidOperationException
        /// with a friendly message. Timeouts and connection failures have no response and propagate
        /// as WebException.
        /// </summary>
        private static string ReadOrThrow(HttpWebRequest request)
        {
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException error) when (error.Response is HttpWebResponse response)
            {
                using (var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8))
                {
                    throw new InvalidOperationException(FriendlyError((int)response.StatusCode, reader.ReadToEnd()));
                }
            }
        }

        /// <summary>
        /// The checks run in a fixed order and the first match wins. A 404 always gives the
        /// not-ready text whatever the body says. A 409 whose body mentions both "duplicate key"
        /// and "uid" gives the UID-in-use text. 401 or 403 is only reported as access denied when
        /// no body rule matched first.
        /// </summary>
        private static string FriendlyError(int code, string body)
        {
            if (code == 404) return "Remote sync is not ready yet.";
            if ((body ?? string.Empty).IndexOf("duplicate key", StringComparison.OrdinalIgnoreCase) >= 0 && (body ?? string.Empty).IndexOf("uid", StringComparison.OrdinalIgnoreCase) >= 0) return "This UID is already in use on another device.";
            if ((body ?? string.Empty).IndexOf(TrustsTable, StringComparison.OrdinalIgnoreCase) >= 0
                || (body ?? string.Empty).IndexOf("violates row-level security", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Remote access is not ready yet.";
            }
            if ((body ?? string.Empty).IndexOf("zero_remote_sessions_status_check", StringComparison.OrdinalIgnoreCase) >= 0) return "Remote session needs an update.";
            if (code == 401 || code == 403) return "Remote sync access denied.";
            return "Remote sync error. Try again.";
        }

        /// <summary>
        /// Returns null only for an absent key. A key present with a JSON null gives "", because
        /// Convert.ToString(null) returns an empty string, so the ?? fallbacks in callers apply
        /// only to absent keys.
        /// </summary>
        private static string Text(IDictionary<string, object> row, string key)
        {
            return row.TryGetValue(key, out var value) ? Convert.ToString(value) : null;
        }

        /// <summary>
        /// Unlike the ?? pattern, this also replaces empty and whitespace values.
        /// </summary>
        private static string NonBlank(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// A JSON true arrives as a bool and becomes "True", which bool.TryParse accepts, as it
        /// does the strings "true" and "false". A number such as 1 gives the fallback.
        /// </summary>
        private static bool Bool(IDictionary<string, object> row, string key, bool fallback)
        {
            if (!row.TryGetValue(key, out var value) || value == null) return fallback;
            return bool.TryParse(Convert.ToString(value), out var parsed) ? parsed : fallback;
        }

        /// <summary>
        /// A JSON whole number such as 30 parses. A fractional value such as 30.5 or a non-numeric
        /// string gives the fallback.
        /// </summary>
        private static int Integer(IDictionary<string, object> row, string key, int fallback)
        {
            if (!row.TryGetValue(key, out var value) || value == null) return fallback;
            return int.TryParse(Convert.ToString(value), out var parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Not a range clamp. Any height outside the four listed values becomes 1080.
        /// </summary>
        private static int ClampResolution(int value)
        {
            return new[] { 720, 1080, 1440, 2160 }.Contains(value) ? value : 1080;
        }

        /// <summary>
        /// Any rate outside the four listed values becomes 30.
        /// </summary>
        private static int ClampFps(int value)
        {
            return new[] { 30, 45, 60, 90 }.Contains(value) ? value : 30;
        }

        /// <summary>
        /// Holds the backend base URL and key. Both must be non-blank for IsConfigured to be true.
        /// </summary>
        private sealed class RemoteSupabaseConfig
        {
            public string Url { get; set; }
            public string Key { get; set; }
            public bool IsConfigured => !string.IsNullOrWhiteSpace(Url) && !string.IsNullOrWhiteSpace(Key);

            /// <summary>
            /// Tries the embedded resource first, then each candidate file in order, and returns
            /// the first configured result. Errors in a single file are ignored and the next file
            /// is tried. If nothing works it returns an empty, unconfigured instance.
            /// </summary>
            public static RemoteSupabaseConfig Load(JavaScriptSerializer json)
            {
                var embedded = LoadEmbedded(json);
                if (embedded.IsConfigured) return embedded;

                foreach (var path in CandidatePaths())
                {
                    try
                    {
                        if (!File.Exists(path)) continue;
                        var raw = File.ReadAllText(path);
                        // The first pass binds the Url and Key properties directly. If that leaves
                        // the config unconfigured, the same text is read as a dictionary so other
                        // key names can be tried.
                        var loaded = json.Deserialize<RemoteSupabaseConfig>(raw) ?? new RemoteSupabaseConfig();
                        if (loaded.IsConfigured) return loaded;
                        var values = json.Deserialize<Dictionary<string, object>>(raw) ?? new Dictionary<string, object>();
                        loaded = new RemoteSupabaseConfig
                        {
                            Url = Text(values, "Url") ?? Text(values, "url") ?? Text(values, "SUPABASE_URL") ?? Text(values, "supabaseUrl"),
                            Key = Text(values, "Key") ?? Text(values, "key") ?? Text(values, "SUPABASE_KEY") ?? Text(values, "supabaseKey")
                        };
                        if (loaded.IsConfigured) return loaded;
                    }
                    catch
                    {
                    }
                }
                return new RemoteSupabaseConfig();
            }

            private static RemoteSupabaseConfig LoadEmbedded(JavaScriptSerializer json)
            {
                try
                {
                    var assembly = Assembly.GetExecutingAssembly();
                    // Manifest resource names carry a namespace prefix, so the match is on the
                    // ending. The first match is used.
                    var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith(".zero.supabase.json", StringComparison.OrdinalIgnoreCase));
                    if (string.IsNullOrWhiteSpace(resourceName)) return new RemoteSupabaseConfig();
                    using (var stream = assembly.GetManifestResourceStream(resourceName))
                    using (var reader = new StreamReader(stream ?? Stream.Null))
                    {
                        var raw = reader.ReadToEnd();
                        var loaded = json.Deserialize<RemoteSupabaseConfig>(raw) ?? new RemoteSupabaseConfig();
                        if (loaded.IsConfigured) return loaded;
                        var values = json.Deserialize<Dictionary<string, object>>(raw) ?? new Dictionary<string, object>();
                        // Unlike the file loop, this result is returned even when it is still
                        // unconfigured, and Load then moves on to the files.
                        return new RemoteSupabaseConfig
                        {
                            Url = Text(values, "Url") ?? Text(values, "url") ?? Text(values, "SUPABASE_URL") ?? Text(values, "supabaseUrl"),
                            Key = Text(values, "Key") ?? Text(values, "key") ?? Text(values, "SUPABASE_KEY") ?? Text(values, "supabaseKey")
                        };
                    }
                }
                catch
                {
                    return new RemoteSupabaseConfig();
                }
            }

            /// <summary>
            /// Checks the application folder before the per-user local application data folder, so
            /// a file beside the executable takes priority.
            /// </summary>
            private static IEnumerable<string> CandidatePaths()
            {
                yield return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zero.supabase.json");
                yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zero", "zero.supabase.json");
            }
        }
    }
}
