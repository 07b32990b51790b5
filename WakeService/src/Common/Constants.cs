/*
 * Holds the fixed values shared across the service. These cover byte offsets and lengths for the
 * keep-alive packet layout, appSettings key names and default or sentinel session values,
 * diagnostic event names, HTTP header, verb and response text, and the XML element names that
 * shape capability serialization. Apart from constants, three static readonly byte arrays are
 * built once, when KAPacket is first initialized. Several entries are configuration key names
 * rather than values, so callers look them up in ConfigurationManager.AppSettings and supply their
 * own fallback, as KeepAliveServer.IsActive does with LOAD_TIMEOUT.
 */
namespace WakeService.Common
{
    using System;
    using System.Text;

    public static class Constants
    {
        /// <summary>
        /// Byte positions of the keep-alive packet fields, laid end to end: the session id starts
        /// at 20 with length 16, so it covers 20 to 35, and the sequence number begins right after
        /// it at 36.
        /// </summary>
        public static class KAPacket
        {
            public const int WAKE_HASH_DATA_LENGTH = 20;

            public const int PACKET_SIZE = 52;

            public const int CAPABILITIES_BYTE_OFFSET = 18;

            public const int TYPE_BYTE_OFFSET = 19;

            public const int SESSION_ID_BYTE_OFFSET = 20;
            
            public const int SESSION_ID_LENGTH = 16;
            
            public const int SEQNUM_BYTE_OFFSET = 36;

            public const int SEQNUM_LENGTH = 4;
            
            /// <summary>
            /// The 4-byte sequence number at 36 ends where the hash starts at 40, and the 8-byte
            /// hash covers 40 to 47, so CRLF_OFFSET follows at 48.
            /// </summary>
            public const int HASH_OFFSET = 40;

            public const int HASH_LENGTH = 8;
            
            public const int CRLF_OFFSET = 48;
            
            public const int WKMSG_LENGTH = 2;

            /// <summary>
            /// Equals CRLF_OFFSET 48 plus WKMSG_LENGTH 2.
            /// </summary>
            public const int APPID_OFFSET = 50;

            public const int APPID_LENGTH = 16;
            
            /// <summary>
            /// Equals APPID_OFFSET 50 plus APPID_LENGTH 16.
            /// </summary>
            public const int WKMSG_OFFSET = 66;

            /// <summary>
            /// This is the name of a setting, not a window size itself.
            /// </summary>
            public const string SEQNUM_WINDOW_SETTING = "SeqnumWindow";

            /// <summary>
            /// ASCII bytes of an HTTP/1.0 GET request for the root path; the bytes already end with
            /// the same blank-line terminator held in END_OF_REQUEST.
            /// </summary>
            public static readonly byte[] KA_REQLINE = Encoding.ASCII.GetBytes("GET / HTTP/1.0\r\n\r\n");

            public static readonly byte[] END_OF_REQUEST = Encoding.ASCII.GetBytes("\r\n\r\n");

            /// <summary>
            /// The initializer leaves this null, but static field initializers run before the
            /// static constructor body, which replaces it with an array of HASH_LENGTH bytes.
            /// readonly fixes only the reference, so the contents of this one shared array remain
            /// writable by any code.
            /// </summary>
            public static readonly byte[] EMPTY_HASH = null;

            static KAPacket()
            {
                EMPTY_HASH = new byte[KAPacket.HASH_LENGTH];
            }
        }

        public static class Authentication
        {
            public const string SIGNATURE = "signature";
            public const string APIKEYID = "apikeyid";
        }

        /// <summary>
        /// Session defaults and sentinel values, plus appSettings key names for server-level
        /// settings.
        /// </summary>
        public static class Configuration
        {
            // Default value of LastUpdate for a session.
            public const int DEFAULT_LAST_UPDATE = 0;

            // Default value of WakeAfter for a session.
            public const int DEFAULT_WAKEAFTER = -1;

            /// <summary>
            /// With a zero period, Session.WakeableIn finds wakeableAt no later than now, so a
            /// sleeping session counts as wakeable at once.
            /// </summary>
            public const uint DEFAULT_UNWAKEABLE_PERIOD = 0;

            /// <summary>
            /// WakeableIn returns this when the session is not SLEEPING or its unwakeable period
            /// has already passed; real waits are non-negative second counts, so -1 cannot be
            /// mistaken for one.
            /// </summary>
            public const long DEFAULT_WAKEABLE_IN = -1;

            /// <summary>
            /// Multiplier of the KeepAlive period to arrive at the period for
            /// which a session stays alive if no KARs are received.
            /// </summary>
            public const string KA_TIMEOUT_MULTIPLIER = "KATimeoutMultiplier";
            
            /// <summary>
            /// The default keep alive period if one is not specified.
            /// </summary>
            public const int DEFAULT_KEEPALIVEPERIOD = 60;
            /// <summary>
            /// Despite the DEFAULT prefix, this holds an appSettings key, not a timeout value.
            /// </summary>
            public const string DEFAULT_CONNECTION_TIMEOUT = "ConnectionTimeout";
            
            /// <summary>
            /// Kept distinct from DEFAULT_WAKEAFTER (-1), which means a wake is accepted at any
            /// time.
            /// </summary>
            public const int INVALID_WAKEAFTER = -2;
            public const uint INVALID_KEEPALIVEPERIOD = 0;

            public const int DEFAULT_SUBSTATUS_CODE = 0;

            public const int ACCESS_KEY_LENGTH = 16;

            public const int MAX_WAKE_MSG_LENGTH = 918;

            /// <summary>
            /// FromSession copies this into every RegistrationSession.ServerPort; it is not read
            /// from configuration.
            /// </summary>
            public const uint DEFAULT_KA_SERVER_PORT = 80;

            /// <summary>
            /// KeepAliveServer.IsActive reads this key as seconds; a missing, unparsable or zero
            /// value falls back to LOAD_TIMEOUT_DEFAULT, so with the default a server counts as
            /// active if it was updated within the last 30 seconds.
            /// </summary>
            public const string LOAD_TIMEOUT = "loadtimeout";
            public const int LOAD_TIMEOUT_DEFAULT = 30;

            /// <summary>
            /// RegistrationSession.FromSession reads these three keys to fill the wake request URI
            /// and the server names; a missing key yields null.
            /// </summary>
            public const string WAKE_SERVICE_URI = "WakeRequestUri";
            public const string REGISTRATION_SERVER_NAME = "RegistrationServerName";
            public const string KA_SERVER_NAME = "KAServerName";

            public const string NOTIFY_URL_SEPERATOR = "?";
        }

        public static class ContentTypes
        {
            public const string APPLICATION_JSON = "application/json";
            public const string APPLICATION_XML = "application/xml";

            public const string UTF8_CHARSET = "utf-8";
        }

        /// <summary>
        /// Event names attached to diagnostic log entries; renaming one changes the text written to
        /// the log.
        /// </summary>
        public static class DiagnosticLogEvents
        {
            public const string REGISTER_EVENT = "Register";

            public const string REGISTER_ERROR_EVENT = "Register Interface Error";

            public const string GET_SESSION_EVENT = "GetSession";

            public const string UPDATE_SESSION_EVENT = "UpdateSession";

            public const string UNREGISTER_EVENT = "Unregister";

            public const string WR_ERROR_EVENT = "WR Interface Error";

            public const string GET_SESSIONSTATE_EVENT = "GetSessionState";

            public const string GET_BULKSESSIONSTATE_EVENT = "GetBulkSessionState";

            public const string WAKE_EVENT = "Wake";

            public const string SUBSCRIBE_EVENT = "Subscribe";

            public const string UNSUBSCRIBE_EVENT = "Unsubscribe";

            public const string KEEPALIVE_EVENT = "KeepAlive Received";

            public const string KEEPALIVE_TERMINATED = "KA Connection Terminated";

            public const string CLEANUP = "KA Periodic Cleanup";

            public const string SESSION_EXPIRY = "Session Expired";

            public const string WAKE_INTERNAL_EVENT = "Wake Received at KA Server";
            
            public const string WAKE_SENT_EVENT = "Wake Sent to Client";
            
            public const string NOTIFICATION_SENT = "Subscriber Notified";

            public const string READ_UPDATES_EVENT = "Read Updates";

            public const string ACK_UPDATES_EVENT = "Acknowledge Updates";
        }

        public static class HttpHeaders
        {
            public const string X_ERROR_CODE = "X-SubStatusCode";

            public const string CONTENT_TYPE = "Content-Type";

            public const string ACCEPT = "Accept";

            public const string X_FORWARDED_FOR = "X-Forwarded-For";

            public const string X_READ_TOKEN = "X-Read-Token";

            public const string CONTENT_LENGTH = "Content-Length";

            public const string LOCATION = "Location";

            /// <summary>
            /// These fit the Content-Type parameter form, as in application/json; charset=utf-8,
            /// which combines APPLICATION_JSON, PARAM_SEP, CHARSET and UTF8_CHARSET.
            /// </summary>
            public const string CHARSET = "charset=";
            public const char PARAM_SEP = ';';
        }

        public static class HttpResponses
        {
            public const string OK = "OK";

            public const string CREATED = "Created";

            public const string NO_CONTENT = "No Content";

            public const string ACCEPTED = "Accepted";

            public const string ERROR_PARSE_SESSION = "Unable to parse session";

            public const string ERROR_SESSION_NOT_FOUND = "Session not found";

            public const string ERROR_CAPABILITIES = "Unsupported Capabilities";

            public const string ERROR_BAD_KAPERIOD = "Unacceptable keep alive period";

            public const string ERROR_BAD_UNWAKEABLE_PERIOD = "Unacceptable unwakeable period";

            public const string ERROR_BAD_STATUS = "Unacceptable status";

            public const string ERROR_FAILED_SESSION = "Cannot update failed session";

            public const string ERROR_BAD_WAKEAFTER = "Invalid value for WakeAfter";

            public const string ERROR_SERVER = "Internal Server Error";
            
            public const string ERROR_NO_KA_SERVER = "No keep alive server available";
            
            public const string ERROR_VERSION = "Unsupported version";

            public const string ERROR_NOT_SLEEPING = "Session is not wakeable";

            public const string ERROR_BAD_DATA = "Bad Request";

            public const string ERROR_UNAUTHORIZED = "Unauthorized";

            public const string ERROR_PERMISSION = "Permission Denied";

            public const string ERROR_CREATE_SESSION = "Unable to create new session";
        }

        public static class HttpVerbs
        {
            public const string POST = "POST";

            public const string PUT = "PUT";

            public const string DELETE = "DELETE";

            public const string GET = "GET";
        }

        public static class RemoteWakeInterfaces
        {
            public const string REGISTER_INTERFACE = "RegisterInterface";

            public const string WR_INTERFACE = "WakeRequestInterface";

            public const string KEEPALIVE_INTERFACE = "KeepAliveInterface";

            public const string WAKE_INTERNAL_INTERFACE = "WakeInternalInterface";

            public const string NOTIFICATION_INTERFACE = "NotificationInterface";
        }

        /// <summary>
        /// Element names for capability XML: a Capabilities root holding Entry elements, each with
        /// a Capability key element and a Values element of Value items, as CapabilitiesDictionary
        /// and Values read and write them. The same names feed their CollectionDataContract
        /// attributes, so renaming one changes the shape on both paths.
        /// </summary>
        public static class SerializationConstants
        {
            public const string ENTRY_NODE = "Entry";

            public const string KEY_NODE = "Capability";

            public const string VALUES_NODE = "Values";

            public const string VALUE_NODE = "Value";

            public const string CAPABILITIES_NODE = "Capabilities";
        }
    }
}
