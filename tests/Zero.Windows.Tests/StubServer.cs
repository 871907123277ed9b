/*
 * Gives each test its own server and data folder. The constructor makes a unique temp folder,
 * starts SupabaseStub on a free loopback port and optionally writes the config. Insert and Rows
 * reach the stub's tables directly with the test key, and Dispose stops the stub and removes the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using Zero.Windows.Stubs;

namespace Zero.Windows.Tests
{
    /// <summary>
    /// The Supabase stand-in on a free loopback port, with a fresh LocalApplicationData
    /// (XDG_DATA_HOME under Mono) whose Zero/zero.supabase.json points at it.
    /// </summary>
    public sealed class StubServer : IDisposable
    {
        public const string Key = "test-key";
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        public readonly SupabaseStub Stub;
        public readonly string ZeroFolder;

        public StubServer(bool configured = true, string key = Key)
        {
            ZeroFolder = Path.Combine(Path.GetTempPath(), "zero-test-" + Guid.NewGuid().ToString("N"), "Zero");
            Directory.CreateDirectory(ZeroFolder);
            // The variable is process-wide, so the latest StubServer decides where the whole
            // process reads its data.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.GetDirectoryName(ZeroFolder));
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The stub always uses Key; the key argument only goes into the config file, so key:
            // "wrong-key" makes the client's calls fail with 401.
            Stub = new SupabaseStub(port, Key, "turn:127.0.0.1:3478");
            // With configured false no config file exists, so the code under test has no server to
            // reach.
            if (configured) File.WriteAllText(Path.Combine(ZeroFolder, "zero.supabase.json"), Json.Serialize(new { url = Stub.Url, key }));
        }

        public static string MinutesAgo(double minutes) { return DateTime.UtcNow.AddMinutes(-minutes).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture); }

        /// <summary>Rows written straight to a table, as the server's owner would.</summary>
        public void Insert(string table, params object[] rows) { Call("rest/v1/" + table, Json.Serialize(rows)); }

        public List<Dictionary<string, object>> Rows(string table, string query)
        {
            return Json.Deserialize<List<Dictionary<string, object>>>(Call("rest/v1/" + table + "?" + query, null));
        }

        private string Call(string path, string body)
        {
            using (var client = new WebClient())
            {
                client.Headers["apikey"] = Key;
                // A null body means GET; otherwise UploadString POSTs, and Insert's serialized
                // params array is the JSON array the stub requires.
                return body == null ? client.DownloadString(Stub.Url + path) : client.UploadString(Stub.Url + path, body);
            }
        }

        public void Dispose()
        {
            Stub.Dispose();
            Directory.Delete(Path.GetDirectoryName(ZeroFolder), true);
        }
    }
}
