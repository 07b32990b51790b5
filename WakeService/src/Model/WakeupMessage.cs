/*
 * Carries a session's wake parameters, along with a wake message and application ids, as a text
 * block with one field per line. The constructors copy the fields from a Session. WriteToString
 * writes the nine fields in a fixed order, each ended by Environment.NewLine. CreateFromString
 * splits that text and reads the fields back by position. Both sides must use the same newline
 * sequence, or the split yields the wrong part count.
 */
using System;
using System.Linq;
using System.Text;
using WakeService.Common;
using System.Globalization;

namespace WakeService.Model
{
    public class WakeupMessage
    {
        public Guid SessionId { get; set; }
        public uint Nonce { get; set; }
        public uint SessionKeySeed { get; set; }
        public string ExternalIpAddress { get; set; }
        public uint ExternalPort { get; set; }
        public string WakeMessage { get; set; }
        public string ServerIpAddress { get; set; }
        public Guid AppId { get; set; }
        public string ServiceAppId { get; set; }
        /// <summary>
        /// Serialized form is 9 newline-terminated fields, which split into 10 parts, the last one
        /// empty.
        /// </summary>
        private static int NUM_FIELDS = 9;

        public WakeupMessage()
        { }

        /// <summary>
        /// The three shorter overloads chain here, passing "" for a missing wake message or service
        /// id and Guid.Empty for a missing app id.
        /// </summary>
        public WakeupMessage(Session session, string wakeMessage, Guid appId, string serviceAppId)
        {
            // A null session throws before any property is assigned, so no half-filled instance
            // escapes.
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            // Only a null id is rejected; the shorter overloads pass "".
            if (serviceAppId == null)
            {
                throw new ArgumentException("Service Application Id is required", "serviceAppId");
            }

            SessionId = session.SessionId;
            Nonce = session.Nonce;
            SessionKeySeed = session.SessionKeySeed;
            ExternalIpAddress = session.ExternalIpAddress;
            ExternalPort = session.ExternalPort;
            ServerIpAddress = session.ServerIpAddress;
            // wakeMessage is not checked. A null is written as an empty line, so after a round
            // trip it comes back as "" rather than null.
            WakeMessage = wakeMessage;
            AppId = appId;
            ServiceAppId = serviceAppId;
        }

        public WakeupMessage(Session session, string wakeMessage)
            : this(session, wakeMessage, 
                Guid.Empty, "")
        {
        }

        public WakeupMessage(Session session)
            : this(session, "", Guid.Empty, "")
        {            
        }

        public WakeupMessage(Session session, Guid appId, string serviceAppId)
            : this(session, "", appId, serviceAppId)
        {        }

        /// <summary>
        /// message must not be null, since Split is called on it directly.
        /// </summary>
        public static WakeupMessage CreateFromString(string message)
        {
            WakeupMessage wakeupMessage = new WakeupMessage();

            // Any field that contains Environment.NewLine changes the part count, and parsing then
            // returns null.
            string[] lines = message.Split(new string[] {Environment.NewLine}, StringSplitOptions.None);
            // For example, text missing its final newline splits into 9 parts instead of 10, and
            // the method returns null.
            if (lines == null || lines.Length != NUM_FIELDS + 1)
                return null;

            // Guid.Parse and UInt32.Parse throw FormatException on bad fields; only a wrong field
            // count returns null.
            wakeupMessage.SessionId = Guid.Parse(lines[0]);
            wakeupMessage.Nonce = UInt32.Parse(lines[1], CultureInfo.InvariantCulture);
            wakeupMessage.SessionKeySeed = UInt32.Parse(lines[2], CultureInfo.InvariantCulture);
            wakeupMessage.ServerIpAddress = lines[3];
            wakeupMessage.ExternalIpAddress = lines[4];
            // Any uint is accepted here, so values above 65535 pass without a range check.
            wakeupMessage.ExternalPort = UInt32.Parse(lines[5], CultureInfo.InvariantCulture);
            wakeupMessage.WakeMessage = lines[6];
            wakeupMessage.AppId = Guid.Parse(lines[7]);
            wakeupMessage.ServiceAppId = lines[8];

            return wakeupMessage;
        }

        public string WriteToString()
        {
            // 1024 is only the starting capacity; the builder grows for longer wake messages.
            StringBuilder sb = new StringBuilder(1024);
            // Field order must match the indexes read in CreateFromString.
            sb.Append(SessionId.ToString() + Environment.NewLine);
            sb.Append(Nonce.ToString(CultureInfo.InvariantCulture) + Environment.NewLine);
            sb.Append(SessionKeySeed.ToString(CultureInfo.InvariantCulture) +  Environment.NewLine);
            sb.Append(ServerIpAddress + Environment.NewLine);
            sb.Append(ExternalIpAddress + Environment.NewLine);
            sb.Append(ExternalPort.ToString() + Environment.NewLine);
            sb.Append(WakeMessage + Environment.NewLine);
            sb.Append(AppId.ToString() + Environment.NewLine);
            sb.Append(ServiceAppId + Environment.NewLine);
            return sb.ToString();
        }

        /// <summary>
        /// Returns the full serialized form, including SessionKeySeed, rather than a short summary.
        /// </summary>
        public override string ToString()
        {
            return WriteToString();
        }
    }
}
