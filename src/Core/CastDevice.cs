/*
 * Plain record of a cast target with settable properties and no checks; LanDiscoveryTests reads
 * Id, Name, Address, Port, Platform and CanQuickCast from its DeviceFound events.
 */
using System;

namespace Zero.Windows.Core
{
    public sealed class CastDevice
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public int Port { get; set; }
        public bool CanQuickCast { get; set; }
        public string Platform { get; set; }
        public bool IsRemote { get; set; }
        public DateTime LastSeenUtc { get; set; }
    }
}
