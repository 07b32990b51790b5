/*
 * Holds a keep-alive packet's raw bytes together with an IP address, port and packet type.
 */
namespace WakeService.KeepAlive.Model
{
    using System;

    public class KeepAlivePacket
    {
        public string IpAddress { get; set; }
        
        public uint Port { get; set; }
        
        public byte[] RawPacket { get; set; }
        
        public PacketType Type { get; set; }
    }
}
