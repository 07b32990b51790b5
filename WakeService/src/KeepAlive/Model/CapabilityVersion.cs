/*
 * Keep-alive capability flags and packet types, each with an explicit numeric code.
 */
using System;

namespace WakeService.KeepAlive.Model
{
    [Flags]
    public enum CapabilityVersion
    {
        NONE = 0x00,
        VERSION1SHA2 = 0x10
    }

    public enum PacketType
    {
        NONE = 0x00,
        KEEPALIVE = 0x01,
        WAKE = 0x02
    }
}
