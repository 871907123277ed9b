/*
 * Decides whether the current user has a premium subscription, using a JSON cache file under local
 * application data and, when a Supabase URL and key can be found, a PostgREST query against the
 * subscriptions table. Refresh is the only path that updates the cache: it hashes the signed-in
 * email, fetches one row, converts it with PlanFromRow and stores the result through Save. If the
 * service is unconfigured or the request fails, Refresh falls back to the cache. CurrentPlan and
 * IsPremium only read the cache, but they re-check the period end against the clock on every call.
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
    public sealed class SubscriptionManager
    {
        private const string TableName = "zero_user_subscriptions";
        private readonly string _cachePath;
        /// <summary>
        /// Resolved once in the constructor, so configuration files changed later are not seen by
        /// this instance.
        /// </summary>
        private readonly RemoteSupabaseConfig _config;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public SubscriptionManager()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zero");
            // Creating the folder up front lets Save write the cache file without checking for the
            // directory; the call does nothing if the folder already exists.
            Directory.CreateDirectory(folder);
            _cachePath = Path.Combine(folder, "subscription.json");
            _config = RemoteSupabaseConfig.Load(_json);
        }

        public long FreeShareSpeedBytesPerSecond
        {
            get { return 0; }
        }

        public SubscriptionPlan CurrentPlan()
        {
            try
            {
                // A missing cache file yields null and means free; an unreadable or malformed file
                // throws and is caught below.
                var row = LoadCacheRow();
                if (row == null)
                    return SubscriptionPlan.Free("free");
                var status = (Text(row, "status") ?? "free").Trim().ToLowerInvariant();
                var activeStatus = status == "active" || status == "trialing";
                var periodEnd = Text(row, "current_period_end") ?? string.Empty;
                DateTimeOffset parsedPeriodEnd;
                // An empty or unparsable end date fails TryParse, so a cached row without a valid
                // future end is never premium, whatever its flag says.
                var activePeriod = DateTimeOffset.TryParse(periodEnd, out parsedPeriodEnd) && parsedPeriodEnd > DateTimeOffset.UtcNow;
                // The stored premium flag is not trusted alone: a cached premium plan lapses by
                // itself once current_period_end passes, even with no Refresh.
                var premium = Bool(row, "premium", false) && activeStatus && activePeriod;
                // Example: status "trialing" with an end date already in the past gives Premium
                // false and Status "expired"; status "canceled" with a past end keeps Status
                // "canceled".
                return new SubscriptionPlan
                {
                    Premium = premium,
                    Name = premium ? (Text(row, "name") ?? "Premium") : "Free",
                    Status = activeStatus && !activePeriod ? "expired" : status,
                    CurrentPeriodEnd = periodEnd
                };
            }
            catch
            {
                return SubscriptionPlan.Free("free");
            }
        }

        public bool IsPremium()
        {
            return CurrentPlan().Premium;
        }

        public SubscriptionPlan Refresh(SupabaseAuthClient.AuthUser user)
        {
            // Signing out overwrites the cache with a free plan and an empty hash, so the previous
            // user's premium row is not left behind.
            if (user == null || string.IsNullOrWhiteSpace(user.Email))
                return Save(SubscriptionPlan.Free("signed_out"), string.Empty);

            var emailHash = Sha256(user.Email.Trim().ToLowerInvariant());
            // Without a URL and key there is no network call and nothing is saved; the cached plan
            // is returned only if it is not bound to another account.
            if (!_config.IsConfigured)
                return CurrentPlanFor(user);

            try
            {
                // Filters on the hashed email with limit=1, so at most one row is read even if
                // several match.
                var path = "/rest/v1/" + TableName + "?select=plan,status,current_period_end&email_hash=eq." + Uri.EscapeDataString(emailHash) + "&limit=1";
                var request = CreateRequest(path, "GET");
                var body = ReadOrThrow(request);
                // A JSON null body becomes an empty list and is treated like "no row found".
                var rows = _json.Deserialize<List<Dictionary<string, object>>>(body) ?? new List<Dictionary<string, object>>();
                if (rows.Count == 0)
                    return Save(SubscriptionPlan.Free("free"), emailHash);
                var plan = PlanFromRow(rows[0]);
                return Save(plan, emailHash);
            }
            catch
            {
                // Any failure, including a non-success HTTP status that GetResponse raises as an
                // exception, keeps the last cached plan for the same account.
                return CurrentPlanFor(user);
            }
        }

        /// <summary>
        /// Unlike CurrentPlan, premium here comes from the plan name rather than a flag. The status
        /// must be active or trialing and the end date must lie in the future.
        /// </summary>
        private SubscriptionPlan PlanFromRow(Dictionary<string, object> row)
        {
            var plan = (Text(row, "plan") ?? "free").Trim().ToLowerInvariant();
            var status = (Text(row, "status") ?? "free").Trim().ToLowerInvariant();
            var periodEnd = Text(row, "current_period_end") ?? string.Empty;
            DateTimeOffset parsedPeriodEnd;
            var activePeriod = DateTimeOffset.TryParse(periodEnd, out parsedPeriodEnd) && parsedPeriodEnd > DateTimeOffset.UtcNow;
            var activeStatus = status == "active" || status == "trialing";
            // Any other plan value, including an empty string from a JSON null, counts as free.
            var premiumPlan = plan == "premium" || plan == "pro" || plan == "daily" || plan == "weekly" || plan == "monthly" || plan == "yearly";
            var premium = activeStatus && activePeriod && premiumPlan;
            return new SubscriptionPlan
            {
                Premium = premium,
                Name = premium ? "Premium" : "Free",
                Status = activeStatus && !activePeriod ? "expired" : status,
                CurrentPeriodEnd = periodEnd
            };
        }

        /// <summary>
        /// Writes the plan with the hash of the account it belongs to and a UTC timestamp in
        /// round-trip format. CurrentPlan reads the premium, name, status and current_period_end
        /// fields back.
        /// </summary>
        private SubscriptionPlan Save(SubscriptionPlan plan, string emailHash)
        {
            try
            {
                var row = new Dictionary<string, object>
                {
                    { "premium", plan.Premium },
                    { "name", plan.Name },
                    { "status", plan.Status },
                    { "email_hash", emailHash ?? string.Empty },
                    { "current_period_end", plan.CurrentPeriodEnd ?? string.Empty },
                    { "updated_at", DateTimeOffset.UtcNow.ToString("o") }
                };
                // Write errors are swallowed, so a caller still gets the fresh plan even when the
                // cache cannot be saved.
                File.WriteAllText(_cachePath, _json.Serialize(row), Encoding.UTF8);
            }
            catch
            {
            }
            return plan;
        }

        /// <summary>
        /// Reads the cache but refuses a plan cached for a different email hash. The check compares
        /// hashes case-insensitively.
        /// </summary>
        private SubscriptionPlan CurrentPlanFor(SupabaseAuthClient.AuthUser user)
        {
            try
            {
                var row = LoadCacheRow();
                if (row == null)
                    return SubscriptionPlan.Free("free");
                var cachedEmailHash = Text(row, "email_hash") ?? string.Empty;
                var currentEmailHash = user == null || string.IsNullOrWhiteSpace(user.Email)
                    ? string.Empty
                    : Sha256(user.Email.Trim().ToLowerInvariant());
                // The hashes are compared only when both exist; a cache written while signed out
                // (empty hash) falls through to CurrentPlan.
                if (!string.IsNullOrWhiteSpace(cachedEmailHash) &&
                    !string.IsNullOrWhiteSpace(currentEmailHash) &&
                    !string.Equals(cachedEmailHash, currentEmailHash, StringComparison.OrdinalIgnoreCase))
                    return SubscriptionPlan.Free("account_changed");
                return CurrentPlan();
            }
            catch
            {
                // Errors here retry through CurrentPlan, which has its own catch and returns a
                // free plan at worst.
                return CurrentPlan();
            }
        }

        private Dictionary<string, object> LoadCacheRow()
        {
            if (!File.Exists(_cachePath))
                return null;
            // A file that holds JSON null gives an empty row, which CurrentPlan reads as status
            // "free" and not premium.
            return _json.Deserialize<Dictionary<string, object>>(File.ReadAllText(_cachePath)) ?? new Dictionary<string, object>();
        }

        private HttpWebRequest CreateRequest(string path, string method)
        {
            var request = (HttpWebRequest)WebRequest.Create(_config.Url.TrimEnd('/') + path);
            request.Method = method;
            // Both timeouts are 12 seconds: one covers getting the response, the other each read
            // from its stream.
            request.Timeout = 12000;
            request.ReadWriteTimeout = 12000;
            request.ContentType = "application/json";
            request.Headers["apikey"] = _config.Key;
            // The configured key is sent both as the apikey header and as the bearer token.
            request.Headers["Authorization"] = "Bearer " + _config.Key;
            return request;
        }

        private static string ReadOrThrow(HttpWebRequest request)
        {
            // Only reached for success statuses, because GetResponse throws WebException
            // otherwise; a missing stream reads as an empty string.
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static string Text(IDictionary<string, object> row, string key)
        {
            object value;
            // Convert.ToString turns a JSON null into an empty string rather than null, so a
            // present-but-null field skips the caller's ?? default.
            return row != null && row.TryGetValue(key, out value) ? Convert.ToString(value) : null;
        }

        private static bool Bool(IDictionary<string, object> row, string key, bool fallback)
        {
            object value;
            if (row == null || !row.TryGetValue(key, out value) || value == null)
                return fallback;
            bool parsed;
            // Accepts a deserialized boolean or a "true"/"false" string; values such as 1 fall
            // back to the default.
            return bool.TryParse(Convert.ToString(value), out parsed) ? parsed : fallback;
        }

        private static string Sha256(string value)
        {
            using (var sha = SHA256.Create())
            {
                // Each hash byte becomes two lowercase hex digits; a null input hashes as the
                // empty string.
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty)).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// Holds the service URL and key. It counts as configured only when both are non-blank.
        /// </summary>
        private sealed class RemoteSupabaseConfig
        {
            public string Url { get; set; }
            public string Key { get; set; }
            public bool IsConfigured
            {
                get { return !string.IsNullOrWhiteSpace(Url) && !string.IsNullOrWhiteSpace(Key); }
            }

            /// <summary>
            /// An embedded resource wins when it is complete. Otherwise the two candidate files are
            /// tried in order. The first existing file that parses is returned even if incomplete,
            /// so the second path is used only when the first is missing or throws.
            /// </summary>
            public static RemoteSupabaseConfig Load(JavaScriptSerializer json)
            {
                var embedded = LoadEmbedded(json);
                if (embedded != null && embedded.IsConfigured)
                    return embedded;

                foreach (var path in CandidatePaths())
                {
                    try
                    {
                        if (!File.Exists(path))
                            continue;
                        var body = File.ReadAllText(path);
                        var parsed = json.Deserialize<RemoteSupabaseConfig>(body);
                        if (parsed != null && parsed.IsConfigured)
                            return parsed;
                        // When typed deserialization leaves URL or key blank, the fields are
                        // looked up under the listed alternative spellings, taking the first
                        // spelling present.
                        var raw = json.Deserialize<Dictionary<string, object>>(body) ?? new Dictionary<string, object>();
                        return new RemoteSupabaseConfig
                        {
                            Url = Text(raw, "Url") ?? Text(raw, "url") ?? Text(raw, "SUPABASE_URL") ?? Text(raw, "supabaseUrl"),
                            Key = Text(raw, "Key") ?? Text(raw, "key") ?? Text(raw, "SUPABASE_KEY") ?? Text(raw, "supabaseKey")
                        };
                    }
                    catch
                    {
                    }
                }
                // An empty, unconfigured result makes Refresh skip the network and rely on the
                // cache.
                return new RemoteSupabaseConfig();
            }

            private static RemoteSupabaseConfig LoadEmbedded(JavaScriptSerializer json)
            {
                try
                {
                    var assembly = Assembly.GetExecutingAssembly();
                    // Matches any resource whose name ends with the suffix, ignoring the namespace
                    // prefix; the first match is used.
                    var resource = assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith(".zero.supabase.json", StringComparison.OrdinalIgnoreCase));
                    if (string.IsNullOrWhiteSpace(resource))
                        return new RemoteSupabaseConfig();
                    using (var stream = assembly.GetManifestResourceStream(resource))
                    using (var reader = new StreamReader(stream ?? Stream.Null))
                    {
                        var body = reader.ReadToEnd();
                        var parsed = json.Deserialize<RemoteSupabaseConfig>(body);
                        if (parsed != null && parsed.IsConfigured)
                            return parsed;
                        var raw = json.Deserialize<Dictionary<string, object>>(body) ?? new Dictionary<string, object>();
                        return new RemoteSupabaseConfig
                        {
                            Url = Text(raw, "Url") ?? Text(raw, "url") ?? Text(raw, "SUPABASE_URL") ?? Text(raw, "supabaseUrl"),
                            Key = Text(raw, "Key") ?? Text(raw, "key") ?? Text(raw, "SUPABASE_KEY") ?? Text(raw, "supabaseKey")
                        };
                    }
                }
                catch
                {
                    return new RemoteSupabaseConfig();
                }
            }

            private static IEnumerable<string> CandidatePaths()
            {
                // The folder next to the executable is checked before the per-user Zero folder,
                // which also holds the subscription cache.
                yield return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zero.supabase.json");
                yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zero", "zero.supabase.json");
            }
        }
    }

    /// <summary>
    /// Plain result object; CurrentPeriodEnd keeps the raw text from the row or cache rather than a
    /// parsed date.
    /// </summary>
    public sealed class SubscriptionPlan
    {
        public bool Premium { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public string CurrentPeriodEnd { get; set; }

        /// <summary>
        /// CurrentPeriodEnd stays null here; Save stores it as an empty string.
        /// </summary>
        public static SubscriptionPlan Free(string status)
        {
            return new SubscriptionPlan
            {
                Premium = false,
                Name = "Free",
                Status = status
            };
        }
    }
}
