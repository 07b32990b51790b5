/*
 * Runs the client program as separate processes, feeding it menu keys and input lines, then checks
 * its console output, the server's log lines held by the shared fixture, and result files in
 * temporary folders. Most tests register their own session and unregister it before quitting. The
 * keep-alive tests wait for the server to log a keep-alive for the session before waking it,
 * because the server accepts a wake only for a sleeping session. The last test listens on a local
 * port in the keep-alive server's place and writes wake packets built by Packet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using WakeService.Common;
using Xunit;

namespace WakeService.Tests
{
    /// <summary>
    /// The client's jobs, run as a user runs the client, against the stand-in server.
    /// </summary>
    [Collection("stub")]
    public class ClientJobTests
    {
        /// <summary>
        /// The server program shared through the fixture; tests read its log lines with WaitFor,
        /// Count and Lines.
        /// </summary>
        private readonly RunningProgram stub;

        public ClientJobTests(StubFixture fixture)
        {
            stub = fixture.Stub;
        }

        [Fact]
        public void RegisterReadAndUnregister()
        {
            using (RunningProgram client = RunningProgram.Client())
            {
                string id = client.Register();
                // After unregistering, g and u are sent once more, and the asserts below expect
                // both to report that no session exists.
                client.Send("g").WaitFor("Session Details").Send("u").WaitFor("Session unregistered");
                string output = client.Send("g", "u", "q").Exit();
                // Exactly two printings of the id are expected over the whole run, so the g sent
                // after unregistering must not print it.
                Assert.Equal(2, Regex.Matches(output, "Session Id: " + id).Count);
                Assert.Contains("KA Server Name: localhost", output);
                Assert.Contains("No session is registered", output);
                Assert.Contains("No session registered", output);
            }
        }

        [Fact]
        public void UpdateRaisesWakeAfterAndRefusesBadInput()
        {
            using (RunningProgram client = RunningProgram.Client())
            {
                string id = client.Register();
                // The edit passes the session id and the Access Key read back from the output,
                // because the server checks the update's signature against that key.
                client.Send("e", id, client.Field("Access Key")).WaitFor("Session updated");
                // Waiting for the second occurrence ensures that this g's details, not those
                // printed at registration, are on screen before Wake After is read.
                client.Send("g").WaitFor("Session Details").WaitFor("Registration Server Name", 2);
                Assert.Equal("9", client.Field("Wake After"));
                // An id that does not parse and an empty access key each have their own error
                // text.
                client.Send("e", "not-a-session").WaitFor("Error: Cannot parse session id given");
                client.Send("e", id, "").WaitFor("Error: Access Key is required");
                client.Send("u", "q").Exit();
            }
        }

        [Fact]
        public void KeepAlivesUntilWokenThenUnregister()
        {
            using (RunningProgram keepAlive = RunningProgram.Client("-n"))
            using (RunningProgram waker = RunningProgram.Client())
            {
                // The -n client is sent no keys, so the test waits for the session details it
                // prints and takes the id from them.
                string id = keepAlive.WaitFor("Registration Server Name").Field("Session Id");
                // The server logs a keep-alive only after it has set the session to SLEEPING, so
                // this wait makes the wake below acceptable.
                stub.WaitFor("KeepAlive Received " + id);
                waker.Send("s", id).WaitFor("Wakeable In");
                Assert.Contains("Status: SLEEPING", waker.Output);
                // The period shown is the granted one, which the server caps at its MaxKAPeriod
                // setting.
                Assert.Contains("KeepAlive Period: 2", waker.Output);
                Assert.Matches("Last KA Received: 2\\d{3}-", waker.Output);
                // The keep-alive client gets no further input, so its output must show on its own
                // that it read the wake, lost the connection and unregistered.
                waker.Send("w", id, "q").WaitFor("Wake sent");
                string output = keepAlive.Exit();
                Assert.Matches("(?s)completed reading wake message.*Connection terminated.*Session unregistered", output);
                // A new client asking for the session's state must get SessionNotFound, code 13,
                // which shows that the unregistration reached the server.
                Assert.Contains("ErrorCode: 13 - SessionNotFound", RunningProgram.Client("-s", id).Exit());
            }
        }

        [Fact]
        public void WakeWithAppIdAndMessage()
        {
            using (RunningProgram keepAlive = RunningProgram.Client())
            {
                string id = keepAlive.Register();
                keepAlive.Send("k");
                stub.WaitFor("KeepAlive Received " + id);
                Guid appId = Guid.NewGuid();
                // The app id and the base64 message are passed to the m item; this client quits
                // after its answer.
                Assert.Contains("Wake sent", RunningProgram.Client().Send("m", id, appId.ToString(), "aGVsbG8=", "q").Exit());
                keepAlive.WaitFor("Connection terminated");
                Assert.Contains("App-ID\n" + appId, keepAlive.Output);

                // The first wake moved the session out of SLEEPING, so k is sent again and the
                // keep-alive count must rise by one before the next wake.
                int keepAlives = stub.Count("KeepAlive Received " + id);
                keepAlive.Send("k");
                stub.WaitFor("KeepAlive Received " + id, keepAlives + 1);
                // This wake has a message but no appId query value, so the server writes
                // Guid.Empty as the App-ID.
                Assert.Contains("Wake sent", RunningProgram.Client(id, "aGVsbG8=").Exit());
                // The count is 2 because the first wake's termination is already in the output.
                keepAlive.WaitFor("Connection terminated", 2);
                Assert.Contains("App-ID\n" + Guid.Empty, keepAlive.Output);
                keepAlive.Send("u", "q").Exit();
            }
        }

        [Fact]
        public void SubscribeReadAndAcknowledgeUpdates()
        {
            using (RunningProgram client = RunningProgram.Client())
            {
                // Before any read, acknowledging has no read token to use.
                client.Send("d").WaitFor("No read token found");
                string id = client.Register();
                client.Send("a", id, "state").WaitFor("Successfully subscribed");
                client.Send("b", id, "state").WaitFor("Successfully unsubscribed");
                // Unregistering sets the status to NOT_REGISTERED, which records an update for the
                // current subscriber.
                client.Send("a", id, "state", "u").WaitFor("Session unregistered");
                // Two reads surround one acknowledgement: the first read returns the
                // NOT_REGISTERED update, the acknowledgement removes it, and the second read must
                // not mention the session.
                client.Send("c").WaitFor("Read Updates", 2).Send("d").WaitFor("Updates Acked").Send("c", "q").Exit();
                // Each match runs from a read token to the end of that read's listing, so reads[0]
                // and reads[1] are the two c reads in order.
                MatchCollection reads = Regex.Matches(client.Output, "Read Token: [0-9a-f]{32}\n(.*?)----------- Read Updates", RegexOptions.Singleline);
                Assert.Equal(2, reads.Count);
                Assert.Contains("Session id: " + id + "\nStatus: NOT_REGISTERED", reads[0].Value);
                Assert.DoesNotContain(id, reads[1].Value);
            }
        }

        [Fact]
        public void SubscriberIsNotifiedOfChange()
        {
            using (RunningProgram client = RunningProgram.Client())
            {
                string id = client.Register();
                // The subscription data is "my state"; the first keep-alive changes the status,
                // which makes the server call the notification URL that this client reports as
                // received.
                client.Send("a", id, "my state", "k").WaitFor("New notification received:");
                // The data arrives URL-encoded, with its space as a plus sign.
                client.WaitFor("Request uri:/?sessionid=" + id + "&data=my+state");
                // Waking the session ends its keep-alive connection before it is unregistered.
                RunningProgram.Client(id).Exit();
                client.WaitFor("Connection terminated").Send("u", "q").Exit();
            }
        }

        [Fact]
        public void LoadTestOfRegistrations()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            using (RunningProgram client = new RunningProgram(RunningProgram.ClientDll, dir))
            {
                client.Send("l", "1", "1", "q").Exit(120);
            }
            // Single() fails unless there is exactly one file of each kind; the success file must
            // have lines and the failure file must be empty.
            Assert.NotEmpty(File.ReadAllLines(Directory.GetFiles(dir, "*successful_*").Single()));
            Assert.Empty(File.ReadAllLines(Directory.GetFiles(dir, "*failure_*").Single()));
        }

        [Fact]
        public void LoadTestOfKeepAlivesEndsWhenWoken()
        {
            // An empty string matches every log line, so Lines(from) below scans only lines logged
            // during this test.
            int from = stub.Count("");
            using (RunningProgram client = new RunningProgram(RunningProgram.ClientDll, Directory.CreateTempSubdirectory().FullName))
            {
                client.Send("z", "2", "1");
                Thread.Sleep(60000);
                HashSet<string> woken = new HashSet<string>();
                // The loop ends once the client has shown its menu twice or ten sessions have been
                // woken; each new id seen in a keep-alive line is woken once by a one-shot client.
                while (client.Count("q: Quit") < 2 && woken.Count < 10)
                {
                    foreach (string line in stub.Lines(from).Where(line => line != null && line.Contains("KeepAlive Received")))
                    {
                        // Log writes time, event and session id, so the id is the last
                        // space-separated field.
                        string id = line.Split(' ').Last();
                        if (woken.Add(id))
                        {
                            RunningProgram.Client(id).Exit();
                        }
                    }
                    Thread.Sleep(500);
                }
                client.Send("q").Exit();
                // The load test was started for two sessions, so exactly two must have been woken.
                Assert.Equal(2, woken.Count);
                Assert.All(woken, id => stub.WaitFor("Unregister " + id));
            }
        }

        [Fact]
        public void WrongSignatureIsRefusedWithTheErrorCodeName()
        {
            // With its WRSecretKey setting replaced, this client's state query is expected to fail
            // the signature check in Authenticate, which gives AppNotAuthorized, code 1.
            string output = new RunningProgram(RunningProgram.ClientWith("WRSecretKey", Convert.ToBase64String(new byte[32])), null, "-s", Guid.NewGuid().ToString()).Exit();
            Assert.Contains("ErrorCode: 1 - AppNotAuthorized", output);
        }

        [Fact]
        public void WakeWithWrongPatternKeepsTheConnection()
        {
            // Port 0 takes a free port, and the client is built to send its keep-alives there.
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            string dll = RunningProgram.ClientWith("port", ((IPEndPoint)server.LocalEndpoint).Port.ToString());
            using (RunningProgram client = new RunningProgram(dll, null))
            {
                Guid id = Guid.Parse(client.Register());
                // Nonce and key seed come from the client's output, so the wake packets are keyed
                // like the session.
                uint nonce = uint.Parse(client.Field("Nonce")), seed = uint.Parse(client.Field("Key Seed"));
                client.Send("k");
                using (TcpClient connection = server.AcceptTcpClient())
                {
                    // The client's first keep-alive, 52 bytes, is read and discarded before
                    // answering.
                    connection.GetStream().ReadExactly(new byte[52]);
                    // The packet carries a nonce one above the session's; the client must refuse
                    // it and keep the connection open.
                    connection.GetStream().Write(Packet(0x02, id, nonce + 1, new HMACSHA256(CommonUtility.Keygen(seed))));
                    client.WaitFor("Invalid signature in wake packet");
                    // The same packet built with the session's own nonce is accepted, and the
                    // client then drops the connection.
                    connection.GetStream().Write(Packet(0x02, id, nonce, new HMACSHA256(CommonUtility.Keygen(seed))));
                    client.WaitFor("Connection terminated");
                }
                // Both wake packets, the refused one and the accepted one, were read in full.
                Assert.Equal(2, client.Count("completed reading wake message"));
                client.Send("u", "q").Exit();
            }
            server.Stop();
        }

        /// <summary>
        /// A 52-byte packet of the given type whose hash covers the session id and nonce - 1 for a
        /// wake, or the sequence number for a keep-alive.
        /// </summary>
        private static byte[] Packet(byte type, Guid id, uint nonce, HMACSHA256 hmac)
        {
            // For a wake with nonce 100, the hash covers the 16 id bytes and then the 4 bytes of
            // 99; for a keep-alive with sequence number 100, it covers the id and 100.
            byte[] counted = id.ToByteArray().Concat(BitConverter.GetBytes(type == 0x02 ? nonce - 1 : nonce)).ToArray();
            // Layout: KA_REQLINE, the byte 0x10, the type, 16 id bytes, 4 nonce bytes, the first 8
            // HMAC bytes, then END_OF_REQUEST.
            return Constants.KAPacket.KA_REQLINE.Concat(new byte[] { 0x10, type }).Concat(id.ToByteArray()).Concat(BitConverter.GetBytes(nonce))
                .Concat(hmac.ComputeHash(counted).Take(8)).Concat(Constants.KAPacket.END_OF_REQUEST).ToArray();
        }
    }
}
