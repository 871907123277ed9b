/*
 * Tracks a per-user allowance of free casting time in milliseconds and saves it as JSON under
 * local application data. When a remote endpoint is configured, the server's answer is used
 * instead of the local count. Each public query first calls EnsureReady, which refills the
 * allowance when the state is empty or when the cooldown deadline has passed. RecordUsage and
 * Refresh ask the server first through ConsumeRemote, and a successful reply overwrites and saves
 * the local state. Only when ConsumeRemote returns null, because nothing is configured or the
 * request failed, does RecordUsage subtract locally and start the cooldown once the allowance
 * reaches zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Zero.Windows.Core
{
    public sealed class FreeCastingQuota
    {
        /// <summary>
        /// 600000 ms is ten minutes per cycle. It is also the upper clamp for any remaining value
        /// read from disk or returned by the server.
        /// </summary>
        private const long QuotaMs = 600000;
        /// <summary>
        /// 1800000 ms is the thirty-minute wait, counted from exhaustion, before EnsureReady grants
        /// a new full allowance.
        /// </summary>
        private const long CooldownMs = 1800000;
        private readonly string _path;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Mutable state shared by every method; each change to it is followed by Save, so the file
        /// tracks memory.
        /// </summary>
        private Data _data;
        private readonly RemoteSupabaseConfig _remoteConfig;

        public FreeCastingQuota()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zero");
            Directory.CreateDirectory(dir);
            _path = Path.Combine(dir, "free-casting-quota.json");
            _remoteConfig = RemoteSupabaseConfig.Load(_json);
            // Load runs before EnsureReady so a stored cooldown that expired while the app was
            // closed is refilled at construction.
            _data = Load();
            EnsureReady();
        }

        public bool CanStart()
        {
            EnsureReady();
            return _data.RemainingMs > 0;
        }

        public long RecordUsage(long deltaMs)
        {
            EnsureReady();
            // Negative deltas are clamped to zero, so they never add time. A non-null result means
            // the server has already applied the delta and the local values were replaced.
            var remote = ConsumeRemote(Math.Max(0, deltaMs));
            if (remote != null)
            {
                return remote.RemainingMs;
            }
            // Nothing to subtract, or already exhausted: returns without saving and without
            // starting a second cooldown.
            if (deltaMs <= 0 || _data.RemainingMs <= 0)
            {
                return Math.Max(0, _data.RemainingMs);
            }
            // Example: remaining 600000 minus 250000 gives 350000. A further 400000 would give
            // -50000, which clamps to 0 and triggers the cooldown below.
            _data.RemainingMs = Math.Max(0, _data.RemainingMs - deltaMs);
            if (_data.RemainingMs <= 0)
            {
                // An absolute Unix-millisecond deadline, so the wait survives restarts through the
                // saved file.
                _data.CooldownUntilMs = NowMs() + CooldownMs;
            }
            Save();
            return _data.RemainingMs;
        }

        public long Refresh()
        {
            // A zero delta asks the server for current status without consuming anything; without
            // a reply the local value is returned.
            var remote = ConsumeRemote(0);
            if (remote != null)
            {
                return remote.RemainingMs;
            }
            return RemainingMs();
        }

        public long RemainingMs()
        {
            EnsureReady();
            // Clamped to 0..QuotaMs, so a larger value in an edited file still reports at most ten
            // minutes.
            return Math.Max(0, Math.Min(QuotaMs, _data.RemainingMs));
        }

        public long CooldownRemainingMs()
        {
            EnsureReady();
            // CooldownUntilMs of 0 means no cooldown; the negative difference clamps to 0.
            return Math.Max(0, _data.CooldownUntilMs - NowMs());
        }

        public string StatusText()
        {
            // Checked first because remaining time is zero for the whole cooldown.
            var cooldown = CooldownRemainingMs();
            if (cooldown > 0)
            {
                return "Free casting renews in " + Format(cooldown);
            }
            return "Free casting remaining " + Format(RemainingMs());
        }

        private void EnsureReady()
        {
            var now = NowMs();
            // Both fields at zero counts as a fresh state and is filled to the full allowance.
            if (_data.RemainingMs <= 0 && _data.CooldownUntilMs <= 0)
            {
                _data.RemainingMs = QuotaMs;
                Save();
                return;
            }
            // Example: deadline 1000000, now 1000001, so remaining resets to 600000 and the
            // deadline is cleared to 0.
            if (_data.CooldownUntilMs > 0 && now >= _data.CooldownUntilMs)
            {
                _data.RemainingMs = QuotaMs;
                _data.CooldownUntilMs = 0;
                Save();
            }
        }

        /// <summary>
        /// A missing file, a read or parse error, or a null result all start with the full
        /// allowance. Fields absent from the JSON default to zero.
        /// </summary>
        private Data Load()
        {
            try
            {
                if (File.Exists(_path))
                {
                    var loaded = _json.Deserialize<Data>(File.ReadAllText(_path));
                    return loaded ?? new Data { RemainingMs = QuotaMs };
                }
            }
            catch { }
            return new Data { RemainingMs = QuotaMs };
        }

        private void Save()
        {
            // Write failures are ignored; the in-memory state stays current for this session.
            try { File.WriteAllText(_path, _json.Serialize(_data)); } catch { }
        }

        /// <summary>
        /// Posts the hashed identity and delta to an RPC with 3-second timeouts. Absent response
        /// fields default to a full allowance and no cooldown. The server's cooldown is relative
        /// and becomes an absolute deadline here. Any exception yields null so callers fall back to
        /// local counting.
        /// </summary>
        private ServerQuotaStatus ConsumeRemote(long deltaMs)
        {
            try
            {
                if (!_remoteConfig.IsConfigured)
                {
                    return null;
                }
                var request = (HttpWebRequest)WebRequest.Create(_remoteConfig.Url.TrimEnd('/') + "/rest/v1/rpc/zero_consume_free_cast_quota");
                request.Method = "POST";
                request.Timeout = 3000;
                request.ReadWriteTimeout = 3000;
                request.ContentType = "application/json";
                // The same key is sent both as the apikey header and as a bearer token.
                request.Headers["apikey"] = _remoteConfig.Key;
                request.Headers["Authorization"] = "Bearer " + _remoteConfig.Key;
                var payload = _json.Serialize(new Dictionary<string, object>
                {
                    { "p_identity_key", QuotaIdentity() },
                    { "p_delta_ms", Math.Max(0, deltaMs) }
                });
                var content = Encoding.UTF8.GetBytes(payload);
                request.ContentLength = content.Length;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(content, 0, content.Length);
                }
                string responseJson;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8))
                {
                    responseJson = reader.ReadToEnd();
                }
                var row = _json.Deserialize<Dictionary<string, object>>(responseJson) ?? new Dictionary<string, object>();
                // Long converts through a string, so JSON numbers and numeric strings both parse;
                // "350000" gives 350000, and non-numeric text gives the fallback.
                var remaining = Long(row, "remaining_ms", QuotaMs);
                var cooldown = Long(row, "cooldown_remaining_ms", 0);
                _data.RemainingMs = Math.Max(0, Math.Min(QuotaMs, remaining));
                // Example: a cooldown of 90000 becomes now + 90000; 0 or less clears the deadline.
                _data.CooldownUntilMs = cooldown > 0 ? NowMs() + cooldown : 0;
                _data.ServerSynced = true;
                Save();
                return new ServerQuotaStatus { RemainingMs = _data.RemainingMs };
            }
            catch
            {
                return null;
            }
        }

        private static string QuotaIdentity()
        {
            // Machine name, user name and OS version string together form the key, so a change to
            // any of them produces a different identity.
            var raw = "zero-free-quota:" + Environment.MachineName + ":" + Environment.UserName + ":" + Environment.OSVersion.VersionString;
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                // SHA-256 gives 64 hex characters; only the first 40 are kept, after the
                // "windows-" prefix.
                return "windows-" + string.Concat(bytes.Select(b => b.ToString("x2"))).Substring(0, 40);
            }
        }

        private static long Long(IDictionary<string, object> row, string key, long fallback)
        {
            object value;
            if (!row.TryGetValue(key, out value) || value == null)
            {
                return fallback;
            }
            long parsed;
            return long.TryParse(Convert.ToString(value), out parsed) ? parsed : fallback;
        }

        private static long NowMs() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
        private static string Format(long ms)
        {
            // Integer division truncates: 359999 ms becomes 359 s and prints "05:59". Minutes
            // above 99 print with more digits.
            var seconds = Math.Max(0, ms / 1000);
            return string.Format("{0:00}:{1:00}", seconds / 60, seconds % 60);
        }

        private sealed class Data
        {
            public long RemainingMs { get; set; }
            public long CooldownUntilMs { get; set; }
            public bool ServerSynced { get; set; }
        }

        private sealed class ServerQuotaStatus
        {
            public long RemainingMs { get; set; }
        }

        private sealed class RemoteSupabaseConfig
        {
            public string Url { get; set; }
            public string Key { get; set; }
            /// <summary>
            /// Both the URL and the key must be non-blank; either missing means remote calls are
            /// skipped.
            /// </summary>
            public bool IsConfigured { get { return !string.IsNullOrWhiteSpace(Url) && !string.IsNullOrWhiteSpace(Key); } }

            /// <summary>
            /// Search order: an embedded resource, then a file beside the executable, then one
            /// under local application data. The first existing file that parses ends the search,
            /// whether or not it yields a complete config.
            /// </summary>
            public static RemoteSupabaseConfig Load(JavaScriptSerializer json)
            {
                var embedded = LoadEmbedded(json);
                if (embedded.IsConfigured)
                {
                    return embedded;
                }
                foreach (var path in CandidatePaths())
                {
                    try
                    {
                        if (!File.Exists(path))
                        {
                            continue;
                        }
                        var text = File.ReadAllText(path);
                        var config = json.Deserialize<RemoteSupabaseConfig>(text) ?? new RemoteSupabaseConfig();
                        if (config.IsConfigured)
                        {
                            return config;
                        }
                        // Second pass over the same text accepts alternative key spellings. The
                        // first non-null one in the listed order wins.
                        var row = json.Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>();
                        return new RemoteSupabaseConfig
                        {
                            Url = Text(row, "Url") ?? Text(row, "url") ?? Text(row, "SUPABASE_URL") ?? Text(row, "supabaseUrl"),
                            Key = Text(row, "Key") ?? Text(row, "key") ?? Text(row, "SUPABASE_KEY") ?? Text(row, "supabaseKey")
                        };
                    }
                    catch { }
                }
                return new RemoteSupabaseConfig();
            }

            private static RemoteSupabaseConfig LoadEmbedded(JavaScriptSerializer json)
            {
                try
                {
                    var assembly = Assembly.GetExecutingAssembly();
                    var resourceName = assembly.GetManifestResourceNames()
                        .FirstOrDefault(name => name.EndsWith(".zero.supabase.json", StringComparison.OrdinalIgnoreCase));
                    if (string.IsNullOrWhiteSpace(resourceName))
                    {
                        return new RemoteSupabaseConfig();
                    }
                    using (var stream = assembly.GetManifestResourceStream(resourceName))
                    using (var reader = new StreamReader(stream ?? Stream.Null))
                    {
                        var text = reader.ReadToEnd();
                        var config = json.Deserialize<RemoteSupabaseConfig>(text) ?? new RemoteSupabaseConfig();
                        if (config.IsConfigured)
                        {
                            return config;
                        }
                        var row = json.Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>();
                        return new RemoteSupabaseConfig
                        {
                            Url = Text(row, "Url") ?? Text(row, "url") ?? Text(row, "SUPABASE_URL") ?? Text(row, "supabaseUrl"),
                            Key = Text(row, "Key") ?? Text(row, "key") ?? Text(row, "SUPABASE_KEY") ?? Text(row, "supabaseKey")
                        };
                    }
                }
                catch
                {
                    return new RemoteSupabaseConfig();
                }
            }

            private static string Text(IDictionary<string, object> row, string key)
            {
                object value;
                // A missing key gives null so the ?? chain moves on. A key present with a null
                // value converts to an empty string and ends the chain.
                return row.TryGetValue(key, out value) ? Convert.ToString(value) : null;
            }

            private static IEnumerable<string> CandidatePaths()
            {
                yield return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zero.supabase.json");
                yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zero", "zero.supabase.json");
            }
        }
    }
}
