/*
 * Frames messages on byte streams in two forms: newline-terminated JSON lines for control
 * messages, and packets with a 4-byte big-endian length prefix whose sign marks audio. Writers
 * lock the caller's sync object so a whole frame is written together when threads share a stream;
 * readers take no lock. Lenient map accessors and TCP tuning complete the helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace Zero.Windows.Core
{
    internal static class WireProtocol
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// False means no byte-order mark is emitted.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        public static Dictionary<string, object> ReadJsonLine(Stream stream)
        {
            var line = ReadLine(stream);
            return line == null ? null : Json.Deserialize<Dictionary<string, object>>(line);
        }

        public static void WriteJsonLine(Stream stream, object value, object sync)
        {
            var bytes = Utf8.GetBytes(Json.Serialize(value) + "\n");
            lock (sync)
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
        }

        public static string ReadLine(Stream stream)
        {
            var bytes = new List<byte>(256);
            while (true)
            {
                var value = stream.ReadByte();
                // End of stream returns null even if part of a line was already read.
                if (value < 0) return null;
                if (value == '\n') return Utf8.GetString(bytes.ToArray());
                if (value != '\r') bytes.Add((byte)value);
                // Carriage returns are dropped. More than 65536 buffered bytes throws instead of
                // growing without limit.
                if (bytes.Count > 65536) throw new InvalidDataException("Protocol line is too large.");
            }
        }

        public static void WritePacket(Stream stream, byte[] payload, bool audio, object sync)
        {
            // Audio is marked by negating the length. Example: a 1000-byte audio payload becomes
            // -1000, sent as FF FF FC 18.
            var channelMarkedLength = audio ? -payload.Length : payload.Length;
            var header = new[] { (byte)(channelMarkedLength >> 24), (byte)(channelMarkedLength >> 16), (byte)(channelMarkedLength >> 8), (byte)channelMarkedLength };
            lock (sync)
            {
                stream.Write(header, 0, header.Length);
                stream.Write(payload, 0, payload.Length);
                stream.Flush();
            }
        }

        public static int ReadPacketLength(Stream stream)
        {
            var header = ReadExactly(stream, 4);
            // Rebuilds a signed big-endian int, so the caller reads the sign for the channel and
            // the absolute value for the size.
            return (header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3];
        }

        public static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            var offset = 0;
            while (offset < count)
            {
                var read = stream.Read(buffer, offset, count - offset);
                // The stream ending mid-frame throws instead of returning a short buffer.
                if (read <= 0) throw new EndOfStreamException();
                offset += read;
            }
            return buffer;
        }

        public static string StringValue(Dictionary<string, object> map, string key, string fallback = "")
        {
            object value;
            return map != null && map.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : fallback;
        }

        public static bool BoolValue(Dictionary<string, object> map, string key, bool fallback = false)
        {
            object value;
            // Accepts booleans and "true"/"false" strings; other strings make Convert.ToBoolean
            // throw.
            return map != null && map.TryGetValue(key, out value) && value != null ? Convert.ToBoolean(value) : fallback;
        }

        public static void Configure(TcpClient client)
        {
            // Disables Nagle batching so small frames go out at once; both buffers are set to 2
            // MiB.
            client.NoDelay = true;
            client.ReceiveBufferSize = 2 * 1024 * 1024;
            client.SendBufferSize = 2 * 1024 * 1024;
        }
    }
}
