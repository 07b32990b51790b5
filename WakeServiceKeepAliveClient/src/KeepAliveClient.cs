/*
 * Drives a console client for a wake service that talks to two servers. It registers a session
 * through HMAC-signed HTTP calls, then holds a TCP connection on which it writes signed keep-alive
 * packets in a loop while an asynchronous read chain collects and verifies wake packets from the
 * same stream. A second set of signed HTTP calls goes to a wake-request server to query sessions,
 * send wakes, subscribe, and read and acknowledge updates. The session field links the calls, so
 * Register must run before keep-alives, unregistering or session details, and ReadUpdates must run
 * before AcknowledgeUpdates. Main runs either one command-line action or an interactive menu loop.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Configuration;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.IO;
using System.Runtime.Serialization;
using System.Web;

using WakeService.Model;
using WakeService.Common;
using WakeService.KeepAlive.Model;
using WakeService.Register.Model;
using WakeService.WakeRequest.Model;


namespace WakeService.KeepAlive.Client
{
    /// <summary>
    /// Holds one registered session and its connection state. Most public methods are console
    /// actions that read further input themselves, and the static Main builds one instance from
    /// configuration.
    /// </summary>
    class KeepAliveClient
    {
        #region Private fields
        /// <summary>
        /// URL templates for the wake-request server. Each is filled with string.Format and signed
        /// with the WRSecretKey, then gets SIGNATURE_QUERY appended, so the signature covers
        /// everything before it.
        /// </summary>
        private static readonly string WR_SERVER_URL_FORMAT = (@"{0}/sessions/{1}?APikEYId={2}");
        /// <summary>
        /// Placeholder {3} sits before {2} here, so WakeWithMessage passes the app id fourth and
        /// the API key id third. With app id A and key id K the query reads appId=A&amp;apikeyid=K.
        /// </summary>
        private static readonly string WR_WAKE_URL_FORMAT = (@"{0}/sessions/{1}/wakerequests?appId={3}&apikeyid={2}");
        private static readonly string WR_SUBSCRIBE_URL_FORMAT = (@"{0}/sessions/{1}/subscriptions?data={2}&apikeyid={3}");
        private static readonly string WR_UPDATES_URL_FORMAT = (@"{0}/sessions/updates?apikeyid={1}");
        private static readonly string WR_ACK_URL_FORMAT = (@"{0}/sessions/updates/{1}?apikeyid={2}");
        private static readonly string SIGNATURE_QUERY = "&signature={0}";
        /// <summary>
        /// The registration and session templates end with an empty signature parameter, and the
        /// encoded signature is concatenated straight onto the end of the URL rather than added
        /// with SIGNATURE_QUERY.
        /// </summary>
        private static readonly string REG_SERVER_URL_FORMAT = (@"{0}/sessions?APikEYId={1}&SIgnATUrE=");
        private static readonly string SESSION_URL = (@"{0}/sessions/{1}?signature=");

        /// <summary>
        /// Keep-alive TCP port. A value of 0 is replaced by the port the registration reply
        /// carries.
        /// </summary>
        private int serverPort;

        /// <summary>
        /// Base URL of the wake-request server, inserted as {0} into every WR_ template.
        /// </summary>
        private string wakeServer = "";
        #endregion

        #region Public properties

        /// <summary>
        /// Receive buffer for wake packets. It starts at the fixed packet size, is enlarged while a
        /// packet with notification data is being read, and is reallocated at the base size once a
        /// packet is handled.
        /// </summary>
        public byte[] WakePacket { get; set; }
        /// <summary>
        /// Null until Register succeeds, and set back to null after a successful unregister.
        /// Unregister, GetSessionDetails, SendKeepAlives and IsValidSignature depend on it.
        /// </summary>
        public Session session;
        /// <summary>
        /// When not empty, replaces the server address that the registration reply supplies.
        /// </summary>
        public string KAServer;
        /// <summary>
        /// Read token from the latest successful ReadUpdates call. AcknowledgeUpdates refuses to
        /// run while it is empty.
        /// </summary>
        public string readToken;
        /// <summary>
        /// Only passed on to the clients that LoadKeepAlive creates. The keep-alive loop itself
        /// sleeps for the session's KAPeriod.
        /// </summary>
        public uint period;
        #endregion

        #region Private Fields

        /// <summary>
        /// Bytes of WakePacket filled so far, which is also the offset of the next read. It is
        /// reset to 0 whenever the buffer is reallocated at the base size.
        /// </summary>
        private int bytesRead = 0;
        /// <summary>
        /// Created by SendKeepAlives and shared with the read chain, which closes both after a
        /// verified wake packet.
        /// </summary>
        private TcpClient client = null;
        private NetworkStream stream = null;
        /// <summary>
        /// Created on the first Subscribe call and closed by the finalizer.
        /// </summary>
        HttpListener listener;
        
        #endregion

        #region Constructor
        public KeepAliveClient(string hostname, string wrServer, int port, int delay)
        {
            KAServer = hostname;
            wakeServer = wrServer;
            serverPort = port;
            period = (uint)delay;
            // The first read expects exactly one base-size packet. ExecuteWake grows the buffer
            // only after inspecting that packet's header.
            WakePacket = new byte[Constants.KAPacket.PACKET_SIZE];
        }

        /// <summary>
        /// Releases the notification listener only if Subscribe started one.
        /// </summary>
        ~KeepAliveClient()
        {
            if (listener != null)
            {
                listener.Close();
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Reads credentials and timing from configuration and posts a RegistrationSession as XML
        /// to the registration server, with an HMAC-SHA256 signature in the query. The deserialized
        /// reply is stored as the session. A missing RegistrationServer throws at once, and a
        /// missing or malformed SecretKey, WakeAfter or UnWakeableSleepPeriod throws from the
        /// conversion or parse calls. An error status makes GetResponse throw a WebException, which
        /// Main reports.
        /// </summary>
        public void Register(bool printSession)
        {
            string registrationServer = ConfigurationManager.AppSettings["RegistrationServer"];

            if (string.IsNullOrEmpty(registrationServer))
            {
                throw new Exception("invalid configuration data. add registration server ip address to config");
            }

            string apiKeyId = ConfigurationManager.AppSettings["ApiKeyId"];
            byte[] secretKey = Convert.FromBase64String(ConfigurationManager.AppSettings["SecretKey"]);

            string queryUrl = string.Format(REG_SERVER_URL_FORMAT, registrationServer, apiKeyId);
            string pathAndQuery = new Uri(queryUrl).PathAndQuery;
            // The signature must cover the URL without its own trailing parameter. With server S
            // and key id k, PathAndQuery is /sessions?APikEYId=k&SIgnATUrE=, and the cut at the
            // last ampersand leaves /sessions?APikEYId=k to be hashed.
            pathAndQuery = pathAndQuery.Substring(0, pathAndQuery.LastIndexOf('&'));
            byte[] hash = new byte[32];
            using (HMACSHA256 hmacKeygen = new HMACSHA256(secretKey))
            {
                hash = hmacKeygen.ComputeHash(Encoding.UTF8.GetBytes(pathAndQuery));
            }


            // Base64 can contain +, / and =, so the encoded signature is URL-encoded before it
            // becomes the last query value.
            queryUrl += HttpUtility.UrlEncode(Convert.ToBase64String(hash));
            HttpWebRequest req = WebRequest.Create(queryUrl) as HttpWebRequest;
            req.Method = "POST";
            req.ContentType = "application/xml";
            req.Accept = "application/xml";
            req.KeepAlive = false;
            int postpone = int.Parse(ConfigurationManager.AppSettings["WakeAfter"]);
            uint usp = uint.Parse(ConfigurationManager.AppSettings["UnWakeableSleepPeriod"]);
            // Only the two configured timing values vary; the keep-alive period of 72 and version
            // 1 are fixed in the request. The stored session takes whatever the reply contains
            // instead.
            Session s = new Session() { UnWakeableSleepPeriod = usp, WakeAfter = postpone, KAPeriod = 72, VersionNumber = 1 };
            RegistrationSession rs = RegistrationSession.FromSession(s);
            rs.Status = null;

            DataContractSerializer serializer = new DataContractSerializer(typeof(RegistrationSession));

            using (Stream requestStream = req.GetRequestStream())
            {
                serializer.WriteObject(requestStream, rs);
            }

            using (HttpWebResponse resp = req.GetResponse() as HttpWebResponse)
            {
                // The same serializer reads the reply, so it must come back as a
                // RegistrationSession document. The server address, port, session id, access key,
                // nonce and key seed used later are all taken from it through ToSession.
                rs = (RegistrationSession)serializer.ReadObject(resp.GetResponseStream());
                this.session = RegistrationSession.ToSession(rs);
            }

            session.ServerIpAddress = string.IsNullOrEmpty(KAServer) ? session.ServerIpAddress : KAServer;
            // A nonzero port given to the constructor wins over the reply's ServerPort.
            serverPort = (serverPort == 0) ? (int)rs.ServerPort : serverPort;

            if (printSession)
            {
                Console.WriteLine("Registration complete - Session data - " + Thread.CurrentThread.Name);
                Console.WriteLine(rs);
                Console.Out.Flush();
            }
        }

        /// <summary>
        /// Deletes the registered session, signing the request with the session's access key. Only
        /// a 204 reply clears the local session; any other non-error status leaves it set and
        /// prints the status.
        /// </summary>
        public void Unregister()
        {
            if (session == null)
            {
                Console.WriteLine("No session registered");
                return;
            }

            // SESSION_URL ends with signature=, so the whole URL, including that empty parameter,
            // is what CreateAccessKeyHash passes to CreateSignature. The result is appended as the
            // parameter's value.
            string queryUrl = string.Format(SESSION_URL, ConfigurationManager.AppSettings["RegistrationServer"], session.SessionId.ToString());

            queryUrl += CreateAccessKeyHash(queryUrl, session.AccessKey);


            HttpWebRequest req = WebRequest.Create(queryUrl) as HttpWebRequest;
            req.Method = "DELETE";
            req.KeepAlive = false;

            // Statuses of 400 and above throw a WebException from GetResponse, so the else branch
            // only sees other non-error statuses.
            using (HttpWebResponse resp = req.GetResponse() as HttpWebResponse)
            {
                if (resp.StatusCode == HttpStatusCode.NoContent)
                {
                    Console.WriteLine("Session unregistered - " + Thread.CurrentThread.Name);
                    session = null;
                }
                else
                {
                    Console.WriteLine("Session not deleted. Received status " + resp.StatusCode + " " + resp.StatusDescription + " from server - " + Thread.CurrentThread.Name);
                }
            }
            Console.Out.Flush();
        }

        /// <summary>
        /// Fetches the registered session from the registration server with the same signed URL as
        /// Unregister and prints it. The local session field is not updated from the reply.
        /// </summary>
        public void GetSessionDetails()
        {
            if (session == null)
            {
                Console.WriteLine("No session is registered");
                return;
            }

            string queryUrl = string.Format(SESSION_URL, ConfigurationManager.AppSettings["RegistrationServer"], session.SessionId.ToString());

            queryUrl += CreateAccessKeyHash(queryUrl, session.AccessKey);


            HttpWebRequest req = WebRequest.Create(queryUrl) as HttpWebRequest;
            req.Method = "GET";
            req.KeepAlive = false;

            using (HttpWebResponse resp = req.GetResponse() as HttpWebResponse)
            {
                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    DataContractSerializer serializer = new DataContractSerializer(typeof(RegistrationSession));
                    RegistrationSession s = (RegistrationSession)serializer.ReadObject(resp.GetResponseStream());
                    Console.WriteLine("Session Details - " + Thread.CurrentThread.Name);
                    Console.WriteLine(s);
                }
                else
                {
                    Console.WriteLine("Session not retrieved. Received status " + resp.StatusCode + " " + resp.StatusDescription + " from server - " + Thread.CurrentThread.Name);
                }
            }
            Console.Out.Flush();
        }

        /// <summary>
        /// Replaces the timing values of any session, not only the registered one, using a session
        /// id and base64 access key typed at the console. The body is built like Register's but
        /// with WakeAfter raised by 10, so a configured 30 becomes 40.
        /// </summary>
        public void UpdateSession()
        {
            Console.WriteLine("Enter session id:");
            string s_sessionId = Console.ReadLine();
            Guid sessionId;
            if (!Guid.TryParse(s_sessionId, out sessionId))
            {
                Console.WriteLine("Error: Cannot parse session id given. Make sure its a guid");
                return;
            }
            // An empty access key stops here. One that is not base64 throws later, in
            // CreateAccessKeyHash.
            string accessKey = null;
            Console.WriteLine("Enter access key:");
            accessKey = Console.ReadLine();
            if (string.IsNullOrEmpty(accessKey))
            {
                Console.WriteLine("Error: Access Key is required");
                return;
            }

            string queryUrl = string.Format(SESSION_URL, ConfigurationManager.AppSettings["RegistrationServer"], sessionId.ToString());
            queryUrl += CreateAccessKeyHash(queryUrl, accessKey);

            HttpWebRequest req = WebRequest.Create(queryUrl) as HttpWebRequest;
            req.Method = "PUT";
            req.ContentType = "application/xml";
            req.Accept = "application/xml";
            req.KeepAlive = true;
            int postpone = int.Parse(ConfigurationManager.AppSettings["WakeAfter"]) + 10;
            uint usp = uint.Parse(ConfigurationManager.AppSettings["UnWakeableSleepPeriod"]);
            Session s = new Session() { UnWakeableSleepPeriod = usp, WakeAfter = postpone, KAPeriod = 72, VersionNumber = 1 };
            RegistrationSession rs = RegistrationSession.FromSession(s);
            rs.Status = null;

            DataContractSerializer serializer = new DataContractSerializer(typeof(RegistrationSession));

            using (Stream requestStream = req.GetRequestStream())
            {
                serializer.WriteObject(requestStream, rs);
            }

            using (HttpWebResponse resp = req.GetResponse() as HttpWebResponse)
            {
                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    Console.WriteLine("Session updated - " + Thread.CurrentThread.Name);
                }
                else
                {
                    Console.WriteLine("Session not updated. Received status " + resp.StatusCode + " " + resp.StatusDescription + " from server - " + Thread.CurrentThread.Name);
                }
            }
            Console.Out.Flush();
        }

        /// <summary>
        /// Decodes the base64 access key and signs the given URL with it. If the URL does not
        /// parse, TryCreate leaves accessUri null and that null is passed on. Callers append the
        /// returned string raw to the URL.
        /// </summary>
        protected string CreateAccessKeyHash(string url, string accessKey)
        {
            Uri accessUri;
            Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out accessUri);
            return CommonUtility.CreateSignature(accessUri, Convert.FromBase64String(accessKey));
        }

        /// <summary>
        /// Starts one asynchronous read into WakePacket at offset bytesRead for the rest of the
        /// buffer, and ExecuteWake runs when that read completes without faulting. Both tasks
        /// attach to the task they are created from, so the chain started in SendKeepAlives keeps
        /// that task pending. An exception in a read surfaces on it and is printed by its
        /// OnlyOnFaulted continuation.
        /// </summary>
        protected void ReadFromStream()
        {
            Task<int> readTask
                = Task<int>.Factory.FromAsync(stream.BeginRead, stream.EndRead,
                WakePacket, bytesRead, WakePacket.Length - bytesRead, null, TaskCreationOptions.AttachedToParent);
            readTask.ContinueWith(this.ExecuteWake, TaskContinuationOptions.AttachedToParent | TaskContinuationOptions.NotOnFaulted);
        }

        /// <summary>
        /// Continuation for each read; it advances a small state machine over the shared buffer. A
        /// short read triggers another read. A full base-size buffer is either a complete wake or a
        /// header announcing notification data, and an enlarged buffer holds that data. A bad
        /// signature resets the buffer and keeps listening, while a valid wake resets it and closes
        /// the connection.
        /// </summary>
        protected void ExecuteWake(Task<int> task)
        {
            if (task.Result == 0) // the socket has been closed
            {
                return;
            }

            // NetworkStream reads may return fewer bytes than asked, so counts accumulate until
            // the buffer is full.
            bytesRead += task.Result;
            if (bytesRead < WakePacket.Length) // wait till we've received the complete message
            {
                ReadFromStream();
                return;
            }

            if (EndOfPacket() && WakePacket.Length == Constants.KAPacket.PACKET_SIZE) //check for end of message marker
            {
                Console.WriteLine("completed reading wake message");
                Console.WriteLine(BitConverter.ToString(WakePacket));

                // A signature mismatch discards the packet and keeps the connection open for the
                // next one.
                if (!IsValidSignature(WakePacket))
                {
                    Console.WriteLine("Invalid signature in wake packet");
                    WakePacket = new byte[Constants.KAPacket.PACKET_SIZE];
                    bytesRead = 0;
                    ReadFromStream();
                    return;
                }
            }
            else
            {
                if (WakePacket.Length == Constants.KAPacket.PACKET_SIZE) //if this is the first part of the packet, only then we received until the data length field.
                {
                    // The data length sits in the WKMSG_LENGTH bytes starting at CRLF_OFFSET,
                    // where a plain wake packet carries its end marker. ToInt16 reads it in the
                    // machine's byte order.
                    byte[] dlen_bytes = WakePacket.Where((b, i) => i >= Constants.KAPacket.CRLF_OFFSET && i < Constants.KAPacket.CRLF_OFFSET + Constants.KAPacket.WKMSG_LENGTH).ToArray();
                    short data_length = BitConverter.ToInt16(dlen_bytes, 0);
                    byte[] tempCopy = WakePacket;
                    // The buffer grows to the app id offset plus the data length plus the end
                    // marker, for example APPID_OFFSET + 10 + END_OF_REQUEST.Length for 10 bytes
                    // of data. The bytes already read are copied over and bytesRead stays at the
                    // base size, so the next read continues right after them.
                    WakePacket = new byte[Constants.KAPacket.APPID_OFFSET + data_length + Constants.KAPacket.END_OF_REQUEST.Length];
                    Buffer.BlockCopy(tempCopy, 0, WakePacket, 0, tempCopy.Length);
                    ReadFromStream();
                    return;
                }
                else // otherwise, we received the notification data. print it and ignore.
                {
                    Console.WriteLine("completed reading wake message");
                    Console.WriteLine(BitConverter.ToString(WakePacket));
                    Console.WriteLine("App-ID");
                    // The app id is the APPID_LENGTH bytes at APPID_OFFSET. The Guid constructor
                    // accepts only a 16-byte array.
                    Console.WriteLine(new Guid(WakePacket.Where((b, i) => i >= Constants.KAPacket.APPID_OFFSET && i < Constants.KAPacket.APPID_OFFSET + Constants.KAPacket.APPID_LENGTH).ToArray()));

                    if (!IsValidSignature(WakePacket))
                    {
                        Console.WriteLine("Invalid signature in wake packet");
                        WakePacket = new byte[Constants.KAPacket.PACKET_SIZE];
                        bytesRead = 0;
                        ReadFromStream();
                        return;
                    }
                }
            }

            // Reached only after a signature check has passed. The buffer is reset for a later
            // connection, and the stream and client shared with SendKeepAlives are closed, so no
            // further read is started.
            WakePacket = new byte[Constants.KAPacket.PACKET_SIZE];
            bytesRead = 0;

            if (stream != null)
            {
                stream.Close();
            }

            if (client != null)
            {
                client.Close();
            }
        }

        /// <summary>
        /// Compares the last END_OF_REQUEST.Length bytes of the buffer with the end marker. Skip(i)
        /// yields exactly those bytes, so the result is true only if the tail equals the marker
        /// byte for byte.
        /// </summary>
        private bool EndOfPacket()
        {
            int i = WakePacket.Length - Constants.KAPacket.END_OF_REQUEST.Length;

            return Constants.KAPacket.END_OF_REQUEST.SequenceEqual(WakePacket.Skip(i));
        }

        /// <summary>
        /// Recomputes the wake signature with a key derived from the session's key seed, over the
        /// session id followed by Nonce - 1. It then compares the first HASH_LENGTH bytes with the
        /// bytes at HASH_OFFSET in the packet. The counter used is the session's starting value,
        /// not the one advanced in SendKeepAlives, and a registered session is required.
        /// </summary>
        private bool IsValidSignature(byte[] wakePacket)
        {
            using (HMACSHA256 hmac = new HMACSHA256(CommonUtility.Keygen(session.SessionKeySeed)))
            {
                byte[] sessionId = session.SessionId.ToByteArray();
                byte[] reqCounter = BitConverter.GetBytes(session.Nonce - 1);

                // computing the signature of first 20 bytes of keep alive packet (Session id & Nonce)
                byte[] message = new byte[Constants.KAPacket.WAKE_HASH_DATA_LENGTH];
                Buffer.BlockCopy(sessionId, 0, message, 0, sessionId.Length);
                Buffer.BlockCopy(reqCounter, 0, message, Constants.KAPacket.SESSION_ID_LENGTH, reqCounter.Length);
                // The return value is not used; the result is read back through hmac.Hash, which
                // holds the output of this last computation.
                hmac.ComputeHash(message);

                // Now only take the first 8 bytes as the signature
                var expected = hmac.Hash.TakeWhile((element, index) => index < Constants.KAPacket.HASH_LENGTH);

                // take the packet and skip all the bytes before the signature. this way regardless of what wakeup message is sent, the signature will remain in the same place
                var received = wakePacket.Where((element, i) => i >= Constants.KAPacket.HASH_OFFSET && i < Constants.KAPacket.HASH_OFFSET + Constants.KAPacket.HASH_LENGTH);

                // SequenceEqual is also false if the packet holds fewer than HASH_LENGTH bytes
                // past HASH_OFFSET.
                if (expected.SequenceEqual(received))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Opens the TCP connection to the session's server and starts the background read for wake
        /// packets. It then writes one signed keep-alive every KAPeriod seconds until the
        /// connection drops or an exception ends the loop. The packet template is filled once, and
        /// each round changes only the sequence number and signature. The calling thread is blocked
        /// the whole time.
        /// </summary>
        public void SendKeepAlives(bool printSession)
        {
            if (session == null)
            {
                Console.WriteLine("Please register for a session first");
                return;
            }

            client = new TcpClient(session.ServerIpAddress, serverPort);
            stream = client.GetStream();


            // Fixed parts of the packet: the request line at the start, the capability and type
            // bytes, the session id, and the end marker at CRLF_OFFSET.
            byte[] keepAlive = new byte[Constants.KAPacket.PACKET_SIZE];
            byte version = (byte)CapabilityVersion.VERSION1SHA2;
            byte keepAliveType = (byte)PacketType.KEEPALIVE;
            byte[] sessionId = session.SessionId.ToByteArray();
            // Starts at Nonce - 1 because the loop increments before each write. A nonce of 5
            // gives 4 here, then 5, 6 and 7 in successive packets.
            byte[] reqCounter = BitConverter.GetBytes(session.Nonce - 1);


            Buffer.BlockCopy(Constants.KAPacket.KA_REQLINE, 0, keepAlive, 0, Constants.KAPacket.KA_REQLINE.Length);
            keepAlive[Constants.KAPacket.CAPABILITIES_BYTE_OFFSET] = version;
            keepAlive[Constants.KAPacket.TYPE_BYTE_OFFSET] = keepAliveType;
            Buffer.BlockCopy(sessionId, 0, keepAlive, Constants.KAPacket.SESSION_ID_BYTE_OFFSET, Constants.KAPacket.SESSION_ID_LENGTH);
            Buffer.BlockCopy(Constants.KAPacket.END_OF_REQUEST, 0, keepAlive, Constants.KAPacket.CRLF_OFFSET, Constants.KAPacket.END_OF_REQUEST.Length);

            // The same derived key that IsValidSignature uses for wake packets.
            byte[] keygen_result = CommonUtility.Keygen(session.SessionKeySeed);

            // create and start a task to read from the stream, asynchronously
            Task readTask = Task.Factory.StartNew(this.ReadFromStream);
            // Prints the aggregated exception if the read chain faults. A successful completion
            // prints nothing.
            readTask.ContinueWith((ant) => { Console.WriteLine("Exception sending keep-alives: {0}", ant.Exception); }, TaskContinuationOptions.OnlyOnFaulted);


            // The using blocks dispose the client and stream when the loop ends by break or
            // exception; ExecuteWake may already have closed them.
            using (TcpClient closeClient = client)
            {
                using (NetworkStream closeStream = stream)
                {
                    using (HMACSHA256 hmac = new HMACSHA256(keygen_result))
                    {
                        // create a loop until the session is unregistered
                        while (true)
                        {
                            if (!client.Connected)
                            {
                                Console.WriteLine("Connection terminated");
                                break;
                            }

                            // Reads the first four bytes as a uint and adds one. In the default
                            // unchecked context 4294967295 wraps to 0.
                            reqCounter = BitConverter.GetBytes((BitConverter.ToUInt32(reqCounter, 0) + 1));

                            Buffer.BlockCopy(reqCounter, 0, keepAlive, Constants.KAPacket.SEQNUM_BYTE_OFFSET, Constants.KAPacket.SEQNUM_LENGTH);

                            // compute the signature of the 20 bytes of session id & nonce in the keep alive packet
                            byte[] message = hmac.ComputeHash(keepAlive, Constants.KAPacket.SESSION_ID_BYTE_OFFSET, Constants.KAPacket.WAKE_HASH_DATA_LENGTH);

                            // Now only take the first 8 bytes as the signature
                            Buffer.BlockCopy(message, 0, keepAlive, Constants.KAPacket.HASH_OFFSET, Constants.KAPacket.HASH_LENGTH);

                            // Writes the full base-size packet. A write on a closed or broken
                            // connection throws and leaves the loop through the using blocks.
                            stream.Write(keepAlive, 0, keepAlive.Length);

                            if (printSession)
                            {
                                Console.WriteLine("\n---------------- Writing keep alive packet ---------------" + Thread.CurrentThread.Name);
                                Console.WriteLine(BitConverter.ToString(keepAlive));
                                Console.Out.Flush();
                            }
                            // KAPeriod is in seconds, so 72 sleeps 72000 ms. The cast to int
                            // happens before the multiplication.
                            Thread.Sleep((int)session.KAPeriod * 1000);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fetches a session's state from the wake-request server. The signature covers the URL
        /// including the API key id, and the reply must deserialize as a WakeRequestSession. Error
        /// statuses throw from GetResponse.
        /// </summary>
        public WakeRequestSession GetSessionState(Guid sessionId)
        {
            string apiKeyId = ConfigurationManager.AppSettings["WRApiKeyId"];

            string queryUrl = string.Format(WR_SERVER_URL_FORMAT, wakeServer, sessionId.ToString(), apiKeyId);
            string signature = CreateAuthSignature(queryUrl);

            queryUrl += string.Format(SIGNATURE_QUERY, signature);

            HttpWebRequest req = WebRequest.Create(queryUrl) as HttpWebRequest;
            req.Method = "GET";
            req.Accept = "application/xml";
            req.KeepAlive = false;

            DataContractSerializer serializer = new DataContractSerializer(typeof(WakeRequestSession));

            using (HttpWebResponse resp = req.GetResponse() as HttpWebResponse)
            {
                WakeRequestSession wrs = (WakeRequestSession)serializer.ReadObject(resp.GetResponseStream());
                return wrs;
            }
        }

        /// <summary>
        /// Console variant that returns null on an unparsable id, which PrintSession ignores.
        /// </summary>
        public WakeRequestSession GetSessionState()
        {
            string s_sessionId;
            Console.WriteLine("Enter session id: ");
            s_sessionId = Console.ReadLine();
            Guid sessionId;
            if (!Guid.TryParse(s_sessionId, out sessionId))
            {
                Console.WriteLine("Error: Cannot parse session id given. Make sure its a guid");
                return null;
            }

            return GetSessionState(sessionId);
        }

        /// <summary>
        /// A plain wake is an empty app id and empty message sent through the same request as
        /// WakeWithMessage.
        /// </summary>
        public void Wake(Guid sessionId)
        {
            WakeWithMessage(sessionId, Guid.Empty, "");
        }

        public void Wake()
        {
            string s_sessionId;
            Console.WriteLine("Enter session id: ");
            s_sessionId = Console.ReadLine();
            Guid sessionId;
            if (!Guid.TryParse(s_sessionId, out sessionId))
            {
                Console.WriteLine("Error: Cannot parse session id given. Make sure its a guid");
                return;
            }

            Wake(sessionId);
        }

        /// <summary>
        /// Posts a WakeupRequest carrying the message to the wake-request server. Success is a 204;
        /// other non-error statuses also print the X-SubStatusCode header.
        /// </summary>
        public void WakeWithMessage(Guid sessionId, Guid appId, string message)
        {
            string apiKeyId = ConfigurationManager.AppSettings["WRApiKeyId"];

            string queryUrl = string.Format(WR_WAKE_URL_FORMAT, wakeServer, sessionId.ToString(), apiKeyId, appId.ToString());

            string signature = CreateAuthSignature(queryUrl);

            queryUrl += string.Format(SIGNATURE_QUERY, signature);

            HttpWebRequest req = WebRequest.Create(queryUrl) as HttpWebRequest;
            req.Method = "POST";
            req.ContentType = "application/xml";
            req.Accept = "application/xml";
            req.KeepAlive = false;

            DataContractSerializer serializer = new DataContractSerializer(typeof(WakeupRequest));

            using (Stream requestStream = req.GetRequestStream())
            {
                // The message is passed unchanged into WakeupRequest, so any encoding is up to the
                // caller.
                serializer.WriteObject(requestStream, new WakeupRequest(message));
            }

            using (HttpWebResponse resp = req.GetResponse() as HttpWebResponse)
            {
                if (resp.StatusCode == HttpStatusCode.NoContent)
                {
                    Console.WriteLine("Wake sent - " + Thread.CurrentThread.Name);
                }
                else
                {
                    Console.WriteLine("Wake not sent. Received error from server: " + resp.StatusCode + " " + resp.StatusDescription + " from server - " + Thread.CurrentThread.Name);
                    Console.WriteLine("Substatuscode received: " + resp.Headers.Get("X-SubStatusCode"));
                }
            }
            Console.Out.Flush();
        }

        /// <summary>
        /// Console variant. An empty or unparsable app id becomes Guid.Empty, and the message line
        /// is sent exactly as typed.
        /// </summary>
        public void WakeWithMessage()
        {
            string s_sessionId;
            Console.WriteLine("Enter session id: ");
            s_sessionId = Console.ReadLine();
            Guid sessionId;
            if (!Guid.TryParse(s_sessionId, out sessionId))
            {
                Console.WriteLine("Error: Cannot parse session id given. Make sure its a guid");
                return;
            }

            Console.WriteLine("Enter App-ID (leave empty for no app-id):");
            string s_appId = Console.ReadLine();
            Guid appId;
            if(!Guid.TryParse(s_appId, out appId))
            {
                appId = Guid.Empty;
            }

            Console.WriteLine("Enter base64 encoded wake message string: ");
            string message = Console.ReadLine();

            WakeWithMessage(sessionId, appId, message);
        }

        /// <summary>
        /// Starts the notification listener on the configured NotificationUrl once per client,
        /// before any input. It then registers a subscription to a session with optional state
        /// data; success is a 200 reply.
        /// </summary>
        public void Subscribe()
        {
            if (listener == null)
            {
                listener = new HttpListener();
                listener.Prefixes.Add(ConfigurationManager.AppSettings["NotificationUrl"]);
                listener.Start();
                // Only one request is awaited at a time, because ProcessNotification re-arms the
                // wait after each one.
                listener.BeginGetContext(new AsyncCallback(ProcessNotification), null);
            }
            Console.WriteLine("Enter session id:");
            string s_sessionId = Console.ReadLine();
            Guid sessionId;
            if (!Guid.TryParse(s_sessionId, out sessionId))
            {
                Console.WriteLine("Error: Cannot parse session id given. Make sure its a guid");
                return;
            }
            Console.WriteLine("Enter any state data (leave empty for no state):");
            string data = Console.ReadLine();

            string apiKeyId = ConfigurationManager.AppSettings["WRApiKeyId"];

            // The state data is URL-encoded before the URL is signed, so the signature covers the
            // encoded form. Empty input leaves data= with no value.
            string queryUrl = string.Format(WR_SUBSCRIBE_URL_FORMAT, wakeServer, sessionId.ToString(), HttpUtility.UrlEncode(data), apiKeyId);
            string signature = CreateAuthSignature(queryUrl);

            queryUrl += string.Format(SIGNATURE_QUERY, signature);

            HttpWebRequest req = WebRequest.Create(queryUrl) as HttpWebRequest;
            req.Method = "POST";
            req.ContentType = "application/xml";
            req.Accept = "application/xml";
            // POST with an empty body, since everything travels in the query string.
            req.ContentLength = 0;

            using (HttpWebResponse resp = req.GetResponse() as HttpWebResponse)
            {
                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    Console.WriteLine("Successfully subscribed - " + Thread.CurrentThread.Name);
                }
                else
                {
                    Console.WriteLine("Received error: " + resp.StatusCode + " " + resp.StatusDescription + " from server - " + Thread.CurrentThread.Name);
                    Console.WriteLine("Substatuscode received: " + resp.Headers.Get("X-SubStatusCode"));
                }
            }
            Console.Out.Flush();
        }

        /// <summary>
        /// Removes a subscription with DELETE, using the same signed URL that Subscribe builds,
        /// including the same state data. Success is 204, and the listener stays running.
        /// </summary>
        public void Unsubscribe()
        {
            Console.WriteLine("Enter session id:");
            string s_sessionId = Console.ReadLine();
            Guid sessionId;
            if (!Guid.TryParse(s_sessionId, out sessionId))
            {
                Console.WriteLine("Error: Cannot parse session id given. Make sure its a guid");
                return;
            }
            Console.WriteLine("Enter any state data (leave empty for no state):");
            string data = Console.ReadLine();

            string apiKeyId = ConfigurationManager.AppSettings["WRApiKeyId"];

            string queryUrl = string.Format(WR_SUBSCRIBE_URL_FORMAT, wakeServer, sessionId.ToString(), HttpUtility.UrlEncode(data), apiKeyId);
            string signature = CreateAuthSignature(queryUrl);

            queryUrl += string.Format(SIGNATURE_QUERY, signature);

            HttpWebRequest req = WebRequest.Create(queryUrl) as HttpWebRequest;
            req.Method = "DELETE";
            req.ContentType = "application/xml";
            req.Accept = "application/xml";
            req.ContentLength = 0;

            using (HttpWebResponse resp = req.GetResponse() as HttpWebResponse)
            {
                if (resp.StatusCode == HttpStatusCode.NoContent)
                {
                    Console.WriteLine("Successfully unsubscribed - " + Thread.CurrentThread.Name);
                }
                else
                {
                    Console.WriteLine("Received error: " + resp.StatusCode + " " + resp.StatusDescription + " from server - " + Thread.CurrentThread.Name);
                    Console.WriteLine("Substatuscode received: " + resp.Headers.Get("X-SubStatusCode"));
                }
            }
            Console.Out.Flush();
        }
        /// <summary>
        /// Fetches pending updates, prints each NotificationSession and keeps the X-Read-Token
        /// header for AcknowledgeUpdates. Each successful call overwrites the token, and a reply
        /// without the header sets it to null.
        /// </summary>
        public void ReadUpdates()
        {
            string apiKeyId = ConfigurationManager.AppSettings["WRApiKeyId"];
            string queryUrl = string.Format(WR_UPDATES_URL_FORMAT, wakeServer, apiKeyId);
            string signature = CreateAuthSignature(queryUrl);

            queryUrl += string.Format(SIGNATURE_QUERY, signature);

            HttpWebRequest req = WebRequest.Create(queryUrl) as HttpWebRequest;
            req.Method = "GET";
            req.ContentType = "application/xml";
            req.Accept = "application/xml";
            req.ContentLength = 0;

            using (HttpWebResponse resp = req.GetResponse() as HttpWebResponse)
            {
                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    DataContractSerializer serializer = new DataContractSerializer(typeof(NotificationList));
                    NotificationList nl = (NotificationList)serializer.ReadObject(resp.GetResponseStream());
                    readToken = resp.Headers["X-Read-Token"];
                    Console.WriteLine("----------- Read Updates ------------------" + Thread.CurrentThread.Name);
                    Console.WriteLine("Read Token: " + readToken);
                    foreach (NotificationSession ns in nl)
                    {
                        PrintSession(ns);
                    }
                    Console.WriteLine("----------- Read Updates ------------------");
                }
                else
                {
                    Console.WriteLine("Received error: " + resp.StatusCode + " " + resp.StatusDescription + " from server - " + Thread.CurrentThread.Name);
                    Console.WriteLine("Substatuscode received: " + resp.Headers.Get("X-SubStatusCode"));
                }
            }
            Console.Out.Flush();
        }

        /// <summary>
        /// Acknowledges the updates named by the last read token with a signed DELETE, and success
        /// is 200. The token is URL-encoded into the path and is not cleared afterwards, so
        /// repeating the call sends it again.
        /// </summary>
        private void AcknowledgeUpdates()
        {
            string apiKeyId = ConfigurationManager.AppSettings["WRApiKeyId"];

            if (string.IsNullOrEmpty(readToken))
            {
                Console.WriteLine("No read token found. Please call read updates first");
                return;
            }
            string queryUrl = string.Format(WR_ACK_URL_FORMAT, wakeServer, HttpUtility.UrlEncode(readToken), apiKeyId);
            string signature = CreateAuthSignature(queryUrl);

            queryUrl += string.Format(SIGNATURE_QUERY, signature);

            HttpWebRequest req = WebRequest.Create(queryUrl) as HttpWebRequest;
            req.Method = "DELETE";
            req.ContentLength = 0;

            using (HttpWebResponse resp = req.GetResponse() as HttpWebResponse)
            {
                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    Console.WriteLine("----------- Updates Acked ------------------" + Thread.CurrentThread.Name);
                }
                else
                {
                    Console.WriteLine("Received error: " + resp.StatusCode + " " + resp.StatusDescription + " from server - " + Thread.CurrentThread.Name);
                    Console.WriteLine("Substatuscode received: " + resp.Headers.Get("X-SubStatusCode"));
                }
            }
            Console.Out.Flush();
        }

        /// <summary>
        /// Callback for each incoming notification. It logs the raw URL, answers 200 with an empty
        /// body and starts waiting for the next request, so requests are handled one at a time.
        /// </summary>
        private void ProcessNotification(IAsyncResult iar)
        {
            HttpListenerContext context = listener.EndGetContext(iar);

            Console.WriteLine("New notification received:");
            Console.WriteLine("Request uri:" + context.Request.RawUrl);

            context.Response.StatusCode = 200;
            context.Response.ContentLength64 = 0;
            context.Response.OutputStream.Close();
            listener.BeginGetContext(new AsyncCallback(ProcessNotification), null);
        }

        /// <summary>
        /// Signs the URL with the base64 WRSecretKey from configuration. Callers append the result
        /// with SIGNATURE_QUERY afterwards, so the signature covers the URL without it.
        /// </summary>
        private string CreateAuthSignature(string baseurl)
        {
            byte[] secretKey = Convert.FromBase64String(ConfigurationManager.AppSettings["WRSecretKey"]);
            Uri accessUri;
            Uri.TryCreate(baseurl, UriKind.RelativeOrAbsolute, out accessUri);
            return CommonUtility.CreateSignature(accessUri, secretKey);
        }
        #endregion

        #region Load Tests
        /// <summary>
        /// Starts a load test for session registrations. Sessions are registered repeatedly
        /// </summary>
        public void LoadRegister()
        {
            // Each round calls Register on this same instance, so the session field is replaced
            // every time and earlier sessions stay registered.
            Action call = () =>
            {
                Register(false);
            };

            LoadTest(call, debug: false);
        }

        /// <summary>
        /// Starts a load test where each client registers a session and continues to send keep-alives
        /// </summary>
        public void LoadKeepAlive()
        {
            // Each round uses a fresh client, so concurrent tasks do not share a session, stream
            // or buffer. SendKeepAlives blocks until its connection ends, and only then is the
            // session removed.
            Action call = () =>
            {
                KeepAliveClient client = new KeepAliveClient(KAServer, wakeServer, serverPort, (int)period);
                client.Register(false);
                client.SendKeepAlives(false);
                client.Unregister();
            };

            LoadTest(call, false);
        }

        /// <summary>
        /// Initiates a load test for the given call on the given number of concurrent clients for the given duration.
        /// Success file and Failure files are generated that record the results of every call with timestamp
        /// </summary>
        /// <param name="call">Action to execute in a load test</param>
        public void LoadTest(Action call, bool debug = false)
        {
            // These ServicePointManager settings apply to the whole process and stay in effect
            // after the test.
            ServicePointManager.DefaultConnectionLimit = 100;
            ServicePointManager.Expect100Continue = false; //let me do keep-alives & pipelining on my connection (for subsequent calls using the same client object)
            ServicePointManager.CheckCertificateRevocationList = false;
            ServicePointManager.UseNagleAlgorithm = false;

            Console.WriteLine("Enter # of concurrent clients: ");
            // Both answers go through int.Parse, so non-numeric input throws before any task
            // starts.
            int concurrentClients = int.Parse(Console.ReadLine());
            Console.WriteLine("Enter duration of test (minutes): ");
            // Converts minutes to milliseconds, so 5 becomes 300000, the unit
            // Environment.TickCount uses below.
            int duration = int.Parse(Console.ReadLine()) * 60 * 1000;
            // File names hold the day, the client count and the duration in milliseconds. A second
            // run with the same values on the same day overwrites the same files.
            string successName = "successful_" + DateTime.UtcNow.ToString("MM-dd-yyyy") + "_" + concurrentClients + "_clients_" + duration;
            string failureName = "failure_" + DateTime.UtcNow.ToString("MM-dd-yyyy") + "_" + concurrentClients + "_clients_" + duration;
            using (StreamWriter f_success = new StreamWriter(@"C:\temp\" + successName))
            {
                using (StreamWriter f_failure = new StreamWriter(@"C:\temp\" + failureName))
                {
                    f_success.AutoFlush = true;
                    f_failure.AutoFlush = true;
                    ThreadPool.SetMinThreads(500, 4);

                    int startTime = Environment.TickCount;
                    Task[] taskArray = new Task[concurrentClients];
                    for (int i = 0; i < concurrentClients; i++)
                    {
                        // Each task gets its name as state and is created LongRunning, so it runs
                        // on its own thread and repeats the call until the deadline.
                        taskArray[i] = Task.Factory.StartNew(
                            (state) =>
                            {
                                // Output from the called methods appends
                                // Thread.CurrentThread.Name, which ties each printed line to its
                                // client.
                                Thread.CurrentThread.Name = (string)state;
                                if (debug)
                                {
                                    Console.WriteLine(Thread.CurrentThread.Name + " started");
                                }
                                // The deadline is checked only between calls, so a call in
                                // progress runs past it. With LoadKeepAlive, one call can last as
                                // long as its connection.
                                while (Environment.TickCount < startTime + duration)
                                {
                                    try
                                    {
                                        call();
                                        // Both writers are shared by all tasks, so each line is
                                        // written under a lock. Every line is a UTC timestamp
                                        // followed by ,1 so results can be counted later.
                                        lock (f_success)
                                        {
                                            f_success.WriteLine(CommonUtility.ISO8601UniversalDate(DateTime.UtcNow) + "," + 1);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        lock (f_failure)
                                        {
                                            f_failure.WriteLine(CommonUtility.ISO8601UniversalDate(DateTime.UtcNow) + "," + 1);
                                        }
                                        Console.WriteLine("Continuing after exception: " + ex.Message + " on thread: " + Thread.CurrentThread.Name);
                                    }
                                }
                            },
                            "Client " + i, TaskCreationOptions.LongRunning);
                    }

                    // The writers are disposed only after every task has passed its deadline.
                    Task.WaitAll(taskArray);
                }
            }
        }
        #endregion

        
        /// <summary>
        /// Reads the server names, port and delay from configuration, then runs one command-line
        /// action or the interactive menu. The try surrounds both modes, so any exception ends the
        /// program after it is printed.
        /// </summary>
        public static void Main(string[] args)
        {
            string wakeServer = ConfigurationManager.AppSettings["wakerequestserver"];
            int port = int.Parse(ConfigurationManager.AppSettings["port"]);
            string keepAliveServer = ConfigurationManager.AppSettings["KAServerName"];
            int delay = int.Parse(ConfigurationManager.AppSettings["delay"]);

            KeepAliveClient client;
            try
            {
                client = new KeepAliveClient(keepAliveServer, wakeServer, port, delay);
                //parse any command line arguments passed to the application
                if (args.Length > 0)
                {
                    //send keep alives non interactively
                    if (args[0] == "-n")
                    {
                        client.Register(true);
                        client.SendKeepAlives(true);
                        client.Unregister();
                        return;
                    }
                    //get session status
                    else if (args[0] == "-s")
                    {
                        // With -s, the second argument is the session id to query.
                        Guid sessionId = Guid.Parse(args[1]);
                        PrintSession(client.GetSessionState(sessionId));
                        return;
                    }
                    //wake up a hibernating device according to command line args
                    else if (args.Length == 2)
                    {
                        // Any other pair of arguments is a session id and a wake message, and a
                        // single argument is a session id for a plain wake. Other argument counts
                        // fall through to the menu.
                        Guid sessionId = Guid.Parse(args[0]);
                        client.WakeWithMessage(sessionId, Guid.Empty, args[1]);
                        return;
                    }                    
                    else if (args.Length == 1)
                    {
                        Guid sessionId = Guid.Parse(args[0]);
                        client.Wake(sessionId);
                        return;
                    }
                }

                //start interactive console
                string input = "r";
                // DisplayPrompt trims the input, and the loop ends on q.
                while ((input = DisplayPrompt()) != "q")
                {
                    switch (input)
                    {
                        case "r":
                            client.Register(true);
                            break;
                        case "g":
                            client.GetSessionDetails();
                            break;
                        case "u":
                            client.Unregister();
                            break;
                        case "k":
                            client.SendKeepAlives(true);
                            break;
                        case "q":
                            return;
                        case "s":
                            PrintSession(client.GetSessionState());
                            break;
                        case "w":
                            client.Wake();
                            break;
                        case "m":
                            client.WakeWithMessage();
                            break;
                        case "l":
                            client.LoadRegister();
                            break;
                        case "z":
                            client.LoadKeepAlive();
                            break;
                    case "a":
                            client.Subscribe();
                            break;
                    case "b":
                            client.Unsubscribe();
                            break;
                    case "c":
                            client.ReadUpdates();
                            break;
                    case "d":
                            client.AcknowledgeUpdates();
                            break;
                    case "e":
                            client.UpdateSession();
                            break;
                        // Any unlisted input, including an empty line, registers a new session.
                        default:
                            client.Register(true);
                            break;
                    }
                }
            }
            catch (WebException we)
            {
                // A response exists when the server answered with an error status. Its
                // X-SubStatusCode header, if present, is parsed as an int and shown with its
                // ErrorCode name.
                if (we.Response != null)
                {
                    string errorCode = we.Response.Headers["X-SubStatusCode"];
                    if (errorCode != null)
                    {
                        Console.WriteLine("WebException occured: " + we.Message + " ErrorCode: " + errorCode + " - " + Enum.GetName(typeof(ErrorCode), int.Parse(errorCode)) + Environment.NewLine + we.StackTrace);
                    }
                    else
                    {
                        Console.WriteLine("WebException occured: " + we.Message + Environment.NewLine + we.StackTrace);
                    }
                }
                else
                {
                    Console.WriteLine("Exception occured: " + we.Message + Environment.NewLine + we.StackTrace);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception occured: " + ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }

        /// <summary>
        /// Prints a wake-request session; null, as returned for a bad console id, prints nothing.
        /// Enum.GetName returns null for a status value with no name, which prints as empty.
        /// </summary>
        private static void PrintSession(WakeRequestSession wrs)
        {
            if(wrs == null)
            {
                return;
            }

            Console.WriteLine("------");
            Console.WriteLine("Session id: " + wrs.SessionId);
            Console.WriteLine("Status: " + Enum.GetName(typeof(Status), wrs.Status));
            Console.WriteLine("Extended Status: " + wrs.ExtendedStatus);
            Console.WriteLine("LastChange: " + wrs.LastStateChange);
            Console.WriteLine("Last KA Received: " + wrs.LastKAReceived);
            Console.WriteLine("KeepAlive Period: " + wrs.KAPeriod);
            Console.WriteLine("Wakeable In: " + wrs.WakeableIn);
            Console.WriteLine("------");
        }

        /// <summary>
        /// Same layout, for one entry of a notification list.
        /// </summary>
        private static void PrintSession(NotificationSession ns)
        {
            if (ns == null)
            {
                return;
            }

            Console.WriteLine("------");
            Console.WriteLine("Session id: " + ns.SessionId);
            Console.WriteLine("Status: " + Enum.GetName(typeof(Status), ns.Status));
            Console.WriteLine("Extended Status: " + ns.ExtendedStatus);
            Console.WriteLine("LastChange: " + ns.LastStateChange);
            Console.WriteLine("Last KA Received: " + ns.LastKAReceived);
            Console.WriteLine("KeepAlive Period: " + ns.KAPeriod);
            Console.WriteLine("Wakeable In: " + ns.WakeableIn);
            Console.WriteLine("------");
        }

        /// <summary>
        /// Prints the menu and returns the trimmed reply. Options l, z and e are handled by Main
        /// but not listed here.
        /// </summary>
        public static string DisplayPrompt()
        {

            Console.WriteLine("---------");
            Console.WriteLine("Interactive WakeService client. \n(To send keep-alives in non-interactive mode, add commandline flag -n\nTo wake up another session non-interactively, specify session id and/or message on command line)");
            Console.WriteLine("r: Register new session");
            Console.WriteLine("g: Get current session details");
            Console.WriteLine("k: Start sending keep alives");
            Console.WriteLine("u: Unregister current session");
            Console.WriteLine("s: Get Session state");
            Console.WriteLine("w: Send wake with no message to session");
            Console.WriteLine("m: Send wake with message to session");
            Console.WriteLine("a: Subscribe to a session");
            Console.WriteLine("b: Unsubscribe from a session");
            Console.WriteLine("c: Read Updates");
            Console.WriteLine("d: Acknowledge Updates");
            Console.WriteLine("q: Quit");
            Console.WriteLine("---------");

            return Console.ReadLine().Trim();

        }        
    }
}
