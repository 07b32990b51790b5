namespace WakeService.Model
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using WakeService.Common;

    /// <summary>
    /// Server-side session state; equality uses SessionId plus LastUpdate, so the same session at
    /// different update counts is not equal.
    /// </summary>
    public class Session
    {
        private CapabilitiesDictionary capabilities = new CapabilitiesDictionary();

        #region Properties

        /// <summary>
        /// The session key seed. It is typically
        /// 32 bit random data and used along with;
        /// Nonce, to generate the wake pattern for a session.
        /// </summary>
        public uint SessionKeySeed { get; set; }

        /// <summary>
        /// The nonce. It is typically
        /// 32 bit random data and used along with;
        /// SessionKeySeed, to generate the wake pattern for a session.
        /// </summary>
        public uint Nonce { get; set; }

        /// <summary>
        /// The sequence number of the KAR packet expected.
        /// </summary>
        public uint NextSequenceNumber { get; set; }

        /// <summary>
        /// The timestamp when the last KAR was received.
        /// Used in idle connection detection.
        /// </summary>
        public DateTime LastKAReceived { get; set; }

        /// <summary>
        /// The timestamp when this session expires.
        /// </summary>
        public DateTime Expires { get; set; }

        /// <summary>
        /// The external ip address where the device
        /// is reachable on.
        /// </summary>
        public string ExternalIpAddress { get; set; }

        /// <summary>
        /// The external port where the device can
        /// be reached on.
        /// </summary>
        public uint ExternalPort { get; set; }

        /// <summary>
        /// The Keep Alive period demanded by the client.
        /// </summary>
        public uint KAPeriod { get; set; }

        /// <summary>
        /// The protocol version number set by thec client.
        /// </summary>
        public uint VersionNumber { get; set; }

        /// <summary>
        /// The session identifier to use.
        /// </summary>
        public Guid SessionId { get; set; }

        /// <summary>
        /// The keep alive server instance Ip address
        /// being used by this session.
        /// </summary>
        public string ServerIpAddress { get; set; }

        /// <summary>
        /// The sequence number at the last wake.
        /// Required to verify that we are denying consecutive
        /// wake attempts at the same sequence number which 
        /// indicates an attack. Initialised to 0.
        /// Needs to be persisted.
        /// </summary>
        public int LastUpdate { get; set; }

        /// <summary>
        /// The secret to be used in authenticating the 
        /// session update postbacks.
        /// </summary>
        public string AccessKey { get; set; }

        /// <summary>
        /// The session status.
        /// </summary>
        public Status Status { get; set; }

        /// <summary>
        /// String status representation. For future extensibility.
        /// </summary>
        public string ExtendedStatus { get; set; }

        /// <summary>
        /// Capabilities in XML format. Currently mapped to
        /// a dictionary which represents the same XML but
        /// can be extended later.
        /// </summary>
        public CapabilitiesDictionary Capabilities
        {
            get
            {
                return this.capabilities;
            }

            // Assigning null is ignored so Capabilities is never null.
            set
            {
                if (value != null)
                {
                    this.capabilities = value;
                }
            }
        }

        /// <summary>
        /// Timestamp at which the session will be considered closed.
        /// </summary>
        public DateTime Timeout { get; set; }

        /// <summary>
        /// Client indicated time after which the keep alive server
        /// may wake it if required. Server must use heuristics to
        /// determine if it should wake the client before this period.
        /// By indicating the value -1, client is accepting a wake
        /// at any time.
        /// </summary>
        public int WakeAfter { get; set; }

        /// <summary>
        /// LastStateChange records the timestamp at which
        /// the session entered the current state.
        /// </summary>
        public DateTime LastStateChange { get; set; }

        /// <summary>
        /// A list of subscribers who have subscribed to events for
        /// this session.
        /// </summary>
        public List<string> Subscribers { get; set; }

        /// <summary>
        /// UnWakeableSleepPeriod is the duration of time for which
        /// the client is saying he is unreachable after sleeping.
        /// </summary>
        public uint UnWakeableSleepPeriod { get; set; }

        /// <summary>
        /// SleepEnteredAt records the timestamp when the client has entered
        /// the sleep state.
        /// </summary>
        public DateTime SleepEnteredAt { get; set; }

        public long WakeableIn
        {
            get
            {
                DateTime now = DateTime.UtcNow;
                // A SleepEnteredAt in the future is treated as now, so the wait never exceeds
                // UnWakeableSleepPeriod.
                DateTime wakeableAt = SleepEnteredAt > now ? now.AddSeconds(UnWakeableSleepPeriod) : SleepEnteredAt.AddSeconds(UnWakeableSleepPeriod);
                if (this.Status.Equals(Status.SLEEPING) && wakeableAt > now)
                {
                    // Whole seconds, truncated; anything other than SLEEPING with time left
                    // returns -1.
                    return (long)wakeableAt.Subtract(now).TotalSeconds;
                }

                return Constants.Configuration.DEFAULT_WAKEABLE_IN;
            }
        }
        #endregion

        /// <summary>
        /// Initializes a new instance of the Session class.
        /// Default constructor
        /// </summary>
        public Session()
        {
            this.Capabilities = new CapabilitiesDictionary();
            // -1 lets the client be woken at any time until it says otherwise.
            this.WakeAfter = Constants.Configuration.DEFAULT_WAKEAFTER;
            this.Status = Status.UNKNOWN;
            this.Subscribers = new List<string>();
        }

        public Session(Session copyFrom)
        {
            if (copyFrom == null)
            {
                throw new ArgumentNullException("copyFrom", "copyFrom is required");
            }
            this.Expires = copyFrom.Expires;
            this.ExternalIpAddress = copyFrom.ExternalIpAddress;
            this.ExternalPort = copyFrom.ExternalPort;
            this.KAPeriod = copyFrom.KAPeriod;
            this.LastKAReceived = copyFrom.LastKAReceived;
            this.LastUpdate = copyFrom.LastUpdate;
            this.NextSequenceNumber = copyFrom.NextSequenceNumber;
            this.Nonce = copyFrom.Nonce;
            this.ServerIpAddress = copyFrom.ServerIpAddress;
            this.SessionId = copyFrom.SessionId;
            this.SessionKeySeed = copyFrom.SessionKeySeed;
            this.VersionNumber = copyFrom.VersionNumber;
            this.Status = copyFrom.Status;
            this.ExtendedStatus = copyFrom.ExtendedStatus;
            // Capabilities get a new dictionary, but the Values lists inside are shared with the
            // source.
            this.Capabilities = copyFrom.Capabilities == null ? new CapabilitiesDictionary() : new CapabilitiesDictionary(copyFrom.Capabilities);
            this.AccessKey = copyFrom.AccessKey;
            this.WakeAfter = copyFrom.WakeAfter;
            this.Timeout = copyFrom.Timeout;
            this.LastStateChange = copyFrom.LastStateChange;
            // Throws if the source has null Subscribers; the default constructor always sets a
            // list.
            this.Subscribers = new List<string>(copyFrom.Subscribers);
            this.UnWakeableSleepPeriod = copyFrom.UnWakeableSleepPeriod;
            this.SleepEnteredAt = copyFrom.SleepEnteredAt;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            Session otherSess = obj as Session;
            if (otherSess != null)
            {
                if (otherSess.SessionId.Equals(this.SessionId))
                {
                    // Same id with a different LastUpdate counts as a different snapshot;
                    // GetHashCode uses only the id, which stays consistent with this.
                    return otherSess.LastUpdate.Equals(this.LastUpdate);
                }
                return false;
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            return this.SessionId.ToString().GetHashCode();
        }

        public bool IsExpired()
        {
            // Expires applies only to sessions that are not sleeping; sleeping sessions are
            // governed by Timeout instead.
            return this.Status != Status.SLEEPING && this.Expires < DateTime.UtcNow;
        }

        public bool IsTimedOut()
        {
            // Sleeping sessions end only through Timeout, so each session is checked by exactly
            // one of these two rules.
            return this.Status == Status.SLEEPING && this.Timeout < DateTime.UtcNow;
        }

        public override string ToString()
        {
            // Always false inside an instance method.
            if (this == null)
            {
                return "";
            }

            StringBuilder output = new StringBuilder(1024);
            output.Append("\nSession Id: ").Append(this.SessionId);
            output.Append("\nKey Seed: ").Append(this.SessionKeySeed);
            output.Append("\nAccess Key: ").Append(this.AccessKey);
            output.Append("\nExpires: ").Append(CommonUtility.ISO8601UniversalDate(this.Expires));
            output.Append("\nStatus: ").Append(this.Status.ToString());
            output.Append("\nExtended Status: ").Append(this.ExtendedStatus);
            output.Append("\nServer Ip Address: ").Append(this.ServerIpAddress);
            output.Append("\nLocal Ip Address: ").Append(this.ExternalIpAddress);
            output.Append("\nLocal Port: ").Append(this.ExternalPort);
            output.Append("\nKaPeriod: ").Append(this.KAPeriod);
            output.Append("\nLast Ka Received: ").Append(CommonUtility.ISO8601UniversalDate(this.LastKAReceived));
            output.Append("\nTimeout: ").Append(CommonUtility.ISO8601UniversalDate(this.Timeout));
            output.Append("\nVersion Number: ").Append(this.VersionNumber);
            output.Append("\nWake After: ").Append(this.WakeAfter);
            output.Append("\nUnWakeableSleepPeriod: ").Append(this.UnWakeableSleepPeriod);
            output.Append("\nSleepEntered At: ").Append(CommonUtility.ISO8601UniversalDate(this.SleepEnteredAt));
            output.Append("\nLast Update: ").Append(this.LastUpdate);
            return output.ToString();
        }
    }

    /// <summary>
    /// Serialised as Capabilities/Entry with a Capability key and Values; these names must match
    /// the constants used by ReadXml and WriteXml.
    /// </summary>
    [CollectionDataContract(KeyName = Constants.SerializationConstants.KEY_NODE, Name = Constants.SerializationConstants.CAPABILITIES_NODE, ValueName = Constants.SerializationConstants.VALUES_NODE, ItemName = Constants.SerializationConstants.ENTRY_NODE, Namespace="")]
    [KnownType(typeof(Values))]
    public class CapabilitiesDictionary:Dictionary<string, Values>
    {
        public CapabilitiesDictionary(CapabilitiesDictionary capabilitiesDictionary)
            : base(capabilitiesDictionary)
        {
        }

        public CapabilitiesDictionary()
            : base()
        {
        }

        #region IXmlSerializable Members

        public XmlSchema GetSchema() { return null; }

        /// <summary>
        /// Reads the element layout written by WriteXml but also expects the outer Capabilities
        /// element; a duplicate key makes Add throw.
        /// </summary>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            reader.MoveToContent();
            bool isEmpty = reader.IsEmptyElement;
            reader.ReadStartElement(Constants.SerializationConstants.CAPABILITIES_NODE);
            if (isEmpty)
                return;

            while (reader.MoveToContent() == System.Xml.XmlNodeType.Element && reader.LocalName == Constants.SerializationConstants.ENTRY_NODE)
            {
                reader.ReadStartElement(Constants.SerializationConstants.ENTRY_NODE);

                string key = reader.ReadElementString(Constants.SerializationConstants.KEY_NODE);
                reader.MoveToContent();

                Values values = new Values();
                values.ReadXml(reader);

                reader.ReadEndElement();

                this.Add(key, values);
            }

            reader.ReadEndElement();
        }

        public void WriteXml(System.Xml.XmlWriter writer)
        {
            // An empty dictionary writes nothing, not even empty Entry elements.
            if (this.Count == 0)
            {
                return;
            }

            foreach (string key in Keys)
            {
                Values values = this[key];
                writer.WriteStartElement(Constants.SerializationConstants.ENTRY_NODE);
                writer.WriteElementString(Constants.SerializationConstants.KEY_NODE, key.ToString());
                writer.WriteStartElement(Constants.SerializationConstants.VALUES_NODE);

                values.WriteXml(writer);

                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }

        #endregion
    }

    [CollectionDataContract(ItemName = Constants.SerializationConstants.VALUE_NODE, Name = Constants.SerializationConstants.VALUES_NODE, Namespace="")]
    public class Values:List<string> 
    {
        #region IXmlSerializable Members

        public XmlSchema GetSchema() { return null; }

        /// <summary>
        /// Expects a Values wrapper, then reads Value elements until a different node appears.
        /// </summary>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            bool isEmpty = reader.IsEmptyElement;
            reader.ReadStartElement(Constants.SerializationConstants.VALUES_NODE);
            if (isEmpty)
                return;
            while (reader.MoveToContent() == System.Xml.XmlNodeType.Element && reader.LocalName == Constants.SerializationConstants.VALUE_NODE)
            {
                Add(reader.ReadElementString());
            }
            reader.ReadEndElement();
        }

        public void WriteXml(System.Xml.XmlWriter writer)
        {
            if (this.Count == 0)
            {
                return;
            }

            foreach (string value in this)
            {
                writer.WriteElementString(Constants.SerializationConstants.VALUE_NODE, value);
            }
        }

        #endregion
    }
}
