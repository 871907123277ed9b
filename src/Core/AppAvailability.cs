/*
 * Plain holders for the remote app configuration, with no logic of their own. AppAvailability
 * carries the on/off switch and its message, the popup, the forced-update settings, the
 * per-feature cast switches, the default quality, and the session and daily limits. The two
 * smaller classes hold only the limit settings. All defaults come from property initializers, and
 * those in CastSessionLimitConfig and CastDailyLimitConfig equal the matching ones in
 * AppAvailability.
 */
namespace Zero.Windows.Core
{
    /// <summary>
    /// Each property starts at the value FetchAppAvailability falls back to for a config row
    /// without that column, so a missing config reads the same as an empty row.
    /// </summary>
    public sealed class AppAvailability
    {
        public bool Enabled { get; set; } = true;
        public string Message { get; set; } = "Zero is temporarily unavailable.";
        public bool PopupEnabled { get; set; }
        public string PopupTitle { get; set; } = "Zero Cast";
        public string PopupMessage { get; set; } = string.Empty;
        public int PopupVersion { get; set; }
        public bool ForceUpdate { get; set; }
        public int MinimumVersionCode { get; set; } = 1;
        public string UpdateUrl { get; set; } = string.Empty;
        /// <summary>
        /// The initializer reads SupabaseRemoteRegistry's static field each time an instance is
        /// created.
        /// </summary>
        public string WebsiteUrl { get; set; } = SupabaseRemoteRegistry.DefaultWebsiteUrl;
        public bool RemoteCastEnabled { get; set; } = true;
        public bool LanCastEnabled { get; set; } = true;
        public bool AudioCastEnabled { get; set; } = true;
        public bool RemoteControlFeatureEnabled { get; set; } = true;
        /// <summary>
        /// Off by default, unlike the feature switches above, which all start true.
        /// </summary>
        public bool DefaultAdaptiveQuality { get; set; }
        public int DefaultResolutionHeight { get; set; } = 720;
        public int DefaultFramesPerSecond { get; set; } = 30;
        public int SessionLimitMinutes { get; set; }
        public int DailyLimitMinutes { get; set; }
        public int DailyLimitResetHours { get; set; } = 24;
        public bool LimitResetPopupEnabled { get; set; }
        public string LimitResetPopupTitle { get; set; } = "Zero Cast";
        public string LimitResetPopupMessage { get; set; } = string.Empty;
        public int LimitResetPopupVersion { get; set; }
    }

    public sealed class CastSessionLimitConfig
    {
        public int SessionLimitMinutes { get; set; }
    }

    public sealed class CastDailyLimitConfig
    {
        public int DailyLimitMinutes { get; set; }
        public int ResetHours { get; set; } = 24;
        public bool ResetPopupEnabled { get; set; }
        public string ResetPopupTitle { get; set; } = "Zero Cast";
        public string ResetPopupMessage { get; set; } = string.Empty;
        public int ResetPopupVersion { get; set; }
    }
}
