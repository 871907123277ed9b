/*
 * Plain data for remote casting: a cast request, the session made from it, a WebRTC signal with a
 * free-form payload, and ICE server entries. None of these types has logic or defaults, so their
 * reference properties start null. RemoteIceServer's Urls, Username and Credential match the shape
 * of each iceServers entry that the stub's TURN credentials endpoint returns.
 */
using System.Collections.Generic;

namespace Zero.Windows.Core
{
    public sealed class RemoteCastRequest
    {
        public string Id { get; set; }
        public string RequesterId { get; set; }
        public string RequesterUid { get; set; }
        public string RequesterName { get; set; }
        public bool RemoteControlRequested { get; set; }
        public bool AdaptiveQuality { get; set; }
        public int RequestedResolution { get; set; }
        public int RequestedFps { get; set; }
    }

    public sealed class RemoteSession
    {
        public string Id { get; set; }
        public string RequestId { get; set; }
        public string ViewerDeviceId { get; set; }
        public string CasterDeviceId { get; set; }
    }

    public sealed class WebRtcSignal
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public Dictionary<string, object> Payload { get; set; }
    }

    public sealed class RemoteIceServer
    {
        public List<string> Urls { get; set; }
        public string Username { get; set; }
        public string Credential { get; set; }
    }
}
