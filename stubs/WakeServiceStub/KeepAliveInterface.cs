// Stand-in for the WakeService server, for running the client here: its keep-alive server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

using WakeService.Common;
using WakeService.KeepAlive.Model;
using WakeService.Model;

namespace WakeService.Stub
{
    /// <summary>
    /// Takes 52-byte keep-alive packets over TCP; a valid one puts its session to sleep on that
    /// connection, where a wake packet is later written.
    /// </summary>
    class KeepAliveInterface
    {
        // The keep-alive connection of each sleeping session; guarded by SessionLock.
        private static readonly Dictionary<Guid, TcpClient> connections = new Dictionary<Guid, TcpClient>();

        public static void Run(string hostName, int port)
        {
            TcpListener listener = new TcpListener(Dns.GetHostAddresses(hostName)[0], port);
            listener.Start();
            Console.WriteLine("Keep-alive server started on " + listener.LocalEndpoint);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)).Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            byte[] packet = new byte[Constants.KAPacket.PACKET_SIZE];
            Guid sessionId = Guid.Empty;
            try
            {
                NetworkStream stream = client.GetStream();
                while (true)
                {
                    for (int read = 0, count; read < packet.Length; read += count)
                    {
                        count = stream.Read(packet, read, packet.Length - read);
                        if (count == 0)
                        {
                            return;
                        }
                    }
                    Guid id = new Guid(packet.Skip(Constants.KAPacket.SESSION_ID_BYTE_OFFSET).Take(Constants.KAPacket.SESSION_ID_LENGTH).ToArray());
                    lock (WakeServiceStub.SessionLock)
                    {
                        Session session;
                        if (!WakeServiceStub.Sessions.TryGetValue(id, out session) || !IsKeepAlive(packet, session))
                        {
                            WakeServiceStub.Log("Invalid keep-alive", id);
                            continue;
                        }
                        session.LastKAReceived = DateTime.UtcNow;
                        session.NextSequenceNumber = BitConverter.ToUInt32(packet, Constants.KAPacket.SEQNUM_BYTE_OFFSET) + 1;
                        connections[id] = client;
                        sessionId = id;
                        if (session.Status != Status.SLEEPING)
                        {
                            session.SleepEnteredAt = DateTime.UtcNow;
                            WakeServiceStub.ChangeStatus(session, Status.SLEEPING);
                        }
                    }
                    WakeServiceStub.Log(Constants.DiagnosticLogEvents.KEEPALIVE_EVENT, id);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            finally
            {
                client.Close();
                lock (WakeServiceStub.SessionLock)
                {
                    TcpClient current;
                    Session session;
                    if (connections.TryGetValue(sessionId, out current) && current == client)
                    {
                        connections.Remove(sessionId);
                        if (WakeServiceStub.Sessions.TryGetValue(sessionId, out session) && session.Status == Status.SLEEPING)
                        {
                            WakeServiceStub.ChangeStatus(session, Status.UNKNOWN);
                        }
                    }
                }
                WakeServiceStub.Log(Constants.DiagnosticLogEvents.KEEPALIVE_TERMINATED, sessionId);
            }
        }

        /// <summary>
        /// A version 1 keep-alive whose hash is the first 8 bytes of HMAC-SHA256 over bytes 20-39,
        /// keyed with the session's key.
        /// </summary>
        private static bool IsKeepAlive(byte[] packet, Session session)
        {
            using (HMACSHA256 hmac = new HMACSHA256(CommonUtility.Keygen(session.SessionKeySeed)))
            {
                byte[] hash = hmac.ComputeHash(packet, Constants.KAPacket.SESSION_ID_BYTE_OFFSET, Constants.KAPacket.WAKE_HASH_DATA_LENGTH);
                return packet[Constants.KAPacket.CAPABILITIES_BYTE_OFFSET] == (byte)CapabilityVersion.VERSION1SHA2
                    && packet[Constants.KAPacket.TYPE_BYTE_OFFSET] == (byte)PacketType.KEEPALIVE
                    && hash.Take(Constants.KAPacket.HASH_LENGTH).SequenceEqual(packet.Skip(Constants.KAPacket.HASH_OFFSET).Take(Constants.KAPacket.HASH_LENGTH));
            }
        }

        /// <summary>
        /// Called under SessionLock: writes the wake packet on the session's connection and wakes it.
        /// </summary>
        public static void Wake(Session session, Guid appId, byte[] message)
        {
            List<byte> packet = new List<byte>(Constants.KAPacket.KA_REQLINE);
            packet.Add((byte)CapabilityVersion.VERSION1SHA2);
            packet.Add((byte)PacketType.WAKE);
            packet.AddRange(session.SessionId.ToByteArray());
            packet.AddRange(BitConverter.GetBytes(session.Nonce));
            packet.AddRange(CommonUtility.GetWakePattern(session.Nonce, session.SessionId, session.SessionKeySeed));
            if (appId != Guid.Empty || message.Length > 0)
            {
                packet.AddRange(BitConverter.GetBytes((short)(Constants.KAPacket.APPID_LENGTH + message.Length)));
                packet.AddRange(appId.ToByteArray());
                packet.AddRange(message);
            }
            packet.AddRange(Constants.KAPacket.END_OF_REQUEST);
            connections[session.SessionId].GetStream().Write(packet.ToArray(), 0, packet.Count);
            WakeServiceStub.ChangeStatus(session, Status.UNKNOWN);
        }

        /// <summary>
        /// Called under SessionLock when the session is unregistered.
        /// </summary>
        public static void Close(Guid sessionId)
        {
            TcpClient client;
            if (connections.TryGetValue(sessionId, out client))
            {
                connections.Remove(sessionId);
                client.Close();
            }
        }
    }
}
