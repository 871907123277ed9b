// Stand-in for the Supabase server that Zero's Core classes talk to: PostgREST tables under
// /rest/v1, the free casting quota RPC and the TURN credentials edge function, kept in memory and
// served on loopback only. Usage: SupabaseStub.exe PORT API_KEY [ICE_URL ...]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Zero.Windows.Stubs
{
    public sealed class SupabaseStub : IDisposable
    {
        private const long QuotaMs = 600000;
        private const long CooldownMs = 1800000;
        private static readonly string[] TableNames =
        {
            "zero_devices", "zero_remote_requests", "zero_remote_trusts", "zero_remote_sessions", "zero_webrtc_signals",
            "zero_app_config", "zero_cast_session_limits", "zero_cast_daily_limits", "zero_user_subscriptions"
        };
        private static readonly Dictionary<string, string[][]> UniqueKeys = new Dictionary<string, string[][]>
        {
            { "zero_devices", new[] { new[] { "device_id" }, new[] { "uid" } } },
            { "zero_remote_trusts", new[] { new[] { "requester_id", "target_device_id" } } }
        };

        private readonly HttpListener _listener = new HttpListener();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly Dictionary<string, List<Dictionary<string, object>>> _tables = TableNames.ToDictionary(name => name, name => new List<Dictionary<string, object>>());
        private readonly Dictionary<string, long[]> _quota = new Dictionary<string, long[]>();
        private readonly object _sync = new object();
        private readonly string _key;
        private readonly string[] _iceUrls;

        public string Url { get; }

        public SupabaseStub(int port, string key, params string[] iceUrls)
        {
            _key = key;
            _iceUrls = iceUrls;
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: SupabaseStub.exe PORT API_KEY [ICE_URL ...]");
                return;
            }
            using (var stub = new SupabaseStub(int.Parse(args[0]), args[1], args.Skip(2).ToArray()))
            {
                Console.WriteLine("Supabase stand-in listening on " + stub.Url);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            int status;
            string body;
            try
            {
                string input;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) input = reader.ReadToEnd();
                if (request.Headers["apikey"] != _key) { status = 401; body = Error("Invalid API key"); }
                else lock (_sync) status = Route(request.HttpMethod, request.RawUrl, input, request.Headers["Prefer"] ?? string.Empty, out body);
            }
            catch (Exception error)
            {
                status = 400;
                body = Error(error.Message);
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private int Route(string method, string rawUrl, string input, string prefer, out string body)
        {
            var parts = rawUrl.Split(new[] { '?' }, 2);
            var path = parts[0].TrimEnd('/');
            var query = (parts.Length > 1 ? parts[1] : string.Empty).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .Select(pair => new KeyValuePair<string, string>(Uri.UnescapeDataString(pair[0]), pair.Length > 1 ? pair[1] : string.Empty))
                .ToList();
            body = string.Empty;
            if (method == "POST" && path == "/rest/v1/rpc/zero_consume_free_cast_quota") { body = ConsumeQuota(input); return 200; }
            if (method == "POST" && path == "/functions/v1/zero-turn-credentials") { body = TurnCredentials(input); return 200; }
            List<Dictionary<string, object>> table;
            var name = path.StartsWith("/rest/v1/", StringComparison.Ordinal) ? path.Substring(9) : string.Empty;
            if (!_tables.TryGetValue(name, out table))
            {
                body = Error("relation \"" + path + "\" does not exist");
                return 404;
            }
            var matched = table.Where(row => query.All(filter => Matches(row, filter))).ToList();
            if (method == "GET")
            {
                body = _json.Serialize(Shape(matched, query));
                return 200;
            }
            if (method == "PATCH")
            {
                var patch = _json.Deserialize<Dictionary<string, object>>(input);
                var updated = matched.Select(row => Merge(row, patch)).ToList();
                var conflict = updated.Select((row, index) => Conflict(name, table, row, matched[index])).FirstOrDefault(x => x != null);
                if (conflict != null) { body = Error(conflict); return 409; }
                for (var i = 0; i < matched.Count; i++) table[table.IndexOf(matched[i])] = updated[i];
                body = prefer.Contains("return=representation") ? _json.Serialize(updated) : string.Empty;
                return prefer.Contains("return=representation") ? 200 : 204;
            }
            if (method != "POST") { body = Error("Method not allowed"); return 405; }

            var onConflict = Parameter(query, "on_conflict")?.Split(',');
            // Unlike PostgREST, which upserts on the primary key when resolution=merge-duplicates
            // comes without on_conflict, this stub merges only when on_conflict is given;
            // otherwise a posted row whose id already exists is refused with 409.
            var merge = onConflict != null && prefer.Contains("resolution=merge-duplicates");
            var written = new List<Dictionary<string, object>>();
            // Only a JSON array is accepted as a POST body here; PostgREST also takes a single
            // object, which this stub answers with 400.
            foreach (var incoming in _json.Deserialize<List<Dictionary<string, object>>>(input))
            {
                var existing = merge ? table.FirstOrDefault(row => onConflict.All(column => Same(row, incoming, column))) : null;
                var row = Merge(existing ?? new Dictionary<string, object> { { "id", Guid.NewGuid().ToString() }, { "created_at", Now() } }, incoming);
                var conflict = Conflict(name, table, row, existing);
                if (conflict != null) { body = Error(conflict); return 409; }
                if (existing == null) table.Add(row);
                else table[table.IndexOf(existing)] = row;
                written.Add(row);
            }
            body = prefer.Contains("return=representation") ? _json.Serialize(written) : string.Empty;
            return 201;
        }

        private static bool Matches(Dictionary<string, object> row, KeyValuePair<string, string> filter)
        {
            if (filter.Key == "select" || filter.Key == "order" || filter.Key == "limit" || filter.Key == "on_conflict") return true;
            if (filter.Key == "or")
            {
                // or=(a.eq.v,b.eq.v): each piece is column.operator.value.
                return filter.Value.Trim('(', ')').Split(',')
                    .Select(piece => piece.Split(new[] { '.' }, 2))
                    .Any(piece => Matches(row, new KeyValuePair<string, string>(piece[0], piece[1])));
            }
            var condition = filter.Value.Split(new[] { '.' }, 2);
            var expected = Uri.UnescapeDataString(condition.Length > 1 ? condition[1] : string.Empty);
            var actual = Value(row, filter.Key);
            switch (condition[0])
            {
                case "eq": return actual != null && actual == expected;
                // Values are compared as invariant strings, so gt follows ordinal text order
                // rather than PostgREST's typed order: "10" is not greater than "9" here.
                case "gt": return actual != null && string.CompareOrdinal(actual, expected) > 0;
                case "is": return expected == "null" && actual == null;
                // Only eq, gt and is with null are handled; any other PostgREST operator, such as
                // neq or in, or is true/false, gives 400 here.
                default: throw new InvalidOperationException("Unsupported filter " + filter.Key + "=" + filter.Value);
            }
        }

        private static List<Dictionary<string, object>> Shape(IEnumerable<Dictionary<string, object>> rows, List<KeyValuePair<string, string>> query)
        {
            var order = Parameter(query, "order")?.Split('.');
            if (order != null)
            {
                // Ordering uses the ordinal text of a single column, not the column's type as in
                // PostgREST; a second order column is not applied.
                rows = order.Length > 1 && order[1] == "desc"
                    ? rows.OrderByDescending(row => Value(row, order[0]), StringComparer.Ordinal)
                    : rows.OrderBy(row => Value(row, order[0]), StringComparer.Ordinal);
            }
            var limit = Parameter(query, "limit");
            if (limit != null) rows = rows.Take(int.Parse(limit));
            var select = Parameter(query, "select") ?? "*";
            var columns = select.Split(',');
            // select keeps plain column names only; PostgREST's embedded resources, aliases and
            // casts are not understood.
            return rows.Select(row => select == "*" ? row : row.Where(pair => columns.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value)).ToList();
        }

        private static string Conflict(string table, List<Dictionary<string, object>> rows, Dictionary<string, object> row, Dictionary<string, object> replaced)
        {
            string[][] keys;
            if (!UniqueKeys.TryGetValue(table, out keys)) keys = new string[0][];
            foreach (var key in keys.Concat(new[] { new[] { "id" } }))
            {
                if (rows.Any(other => other != replaced && key.All(column => Same(other, row, column))))
                {
                    return "duplicate key value violates unique constraint \"" + table + "_" + string.Join("_", key) + "_key\"";
                }
            }
            return null;
        }

        private string ConsumeQuota(string input)
        {
            var args = _json.Deserialize<Dictionary<string, object>>(input);
            var identity = Convert.ToString(args["p_identity_key"]);
            var delta = Math.Max(0, Convert.ToInt64(args["p_delta_ms"]));
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long[] quota;
            if (!_quota.TryGetValue(identity, out quota)) _quota[identity] = quota = new[] { QuotaMs, 0L };
            if (quota[1] > 0 && now >= quota[1]) quota = _quota[identity] = new[] { QuotaMs, 0L };
            if (quota[1] == 0 && delta > 0)
            {
                quota[0] = Math.Max(0, quota[0] - delta);
                if (quota[0] == 0) quota[1] = now + CooldownMs;
            }
            return _json.Serialize(new Dictionary<string, object>
            {
                { "remaining_ms", quota[0] },
                { "cooldown_remaining_ms", quota[1] > 0 ? quota[1] - now : 0 }
            });
        }

        private string TurnCredentials(string input)
        {
            var deviceId = Convert.ToString(_json.Deserialize<Dictionary<string, object>>(input)["device_id"]);
            if (string.IsNullOrWhiteSpace(deviceId)) throw new InvalidOperationException("device_id is required");
            // TURN's REST credentials: the username carries its expiry, the credential is its HMAC.
            var username = DateTimeOffset.UtcNow.AddHours(24).ToUnixTimeSeconds() + ":" + deviceId;
            string credential;
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(_key))) credential = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(username)));
            return _json.Serialize(new Dictionary<string, object>
            {
                { "iceServers", _iceUrls.Select(url => new Dictionary<string, object> { { "urls", new[] { url } }, { "username", username }, { "credential", credential } }).ToList() }
            });
        }

        private static Dictionary<string, object> Merge(Dictionary<string, object> row, Dictionary<string, object> changes)
        {
            var merged = new Dictionary<string, object>(row);
            foreach (var pair in changes) merged[pair.Key] = pair.Value;
            return merged;
        }

        private static bool Same(Dictionary<string, object> a, Dictionary<string, object> b, string column)
        {
            var value = Value(a, column);
            return value != null && value == Value(b, column);
        }

        private static string Value(Dictionary<string, object> row, string column)
        {
            object value;
            if (!row.TryGetValue(column, out value) || value == null) return null;
            return value is bool ? ((bool)value ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string Parameter(List<KeyValuePair<string, string>> query, string name)
        {
            return query.Where(pair => pair.Key == name).Select(pair => Uri.UnescapeDataString(pair.Value)).FirstOrDefault();
        }

        private static string Now() { return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture); }

        private string Error(string message) { return _json.Serialize(new Dictionary<string, object> { { "message", message } }); }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
