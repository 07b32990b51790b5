/*
 * Maps the internal Session model to and from a data contract serialized as a Session element with
 * no namespace. FromSession flattens a Session and adds values from appSettings and constants; it
 * renders Expires as remaining milliseconds and computes the base64 wake pattern and WakeableIn.
 * ToSession goes the other way and carries back only a subset of the fields. With the constructor
 * private, instances come only from FromSession or from deserialization.
 */
namespace WakeService.Register.Model
{
    using System;
    using System.Configuration;
    using System.Runtime.Serialization;
    using System.Text;
    using WakeService.Common;
    using WakeService.Model;

    [DataContract(Name="Session",Namespace="")]
    [KnownType(typeof(CapabilitiesDictionary))]
    public class RegistrationSession
    {
        private RegistrationSession() { }

        [DataMember(Name="Id")]
        public string SessionId { get; set; }

        [DataMember(Name="KeySeed")]
        public uint SessionKeySeed { get; set; }

        [DataMember]
        public uint Nonce { get; set; }

        [DataMember]
        public uint NextSequenceNumber { get; set; }

        [DataMember]
        public string Expires { get; set; }

        [DataMember(Name="KeepAlivePeriod")]
        public int? KAPeriod { get; set; }

        [DataMember]
        public uint? Version { get; set; }

        [DataMember]
        public string KeepAliveServerName { get; set; }

        [DataMember]
        public string AccessKey { get; set; }

        [DataMember]
        public int? Status { get; set; }

        /// <summary>
        /// EmitDefaultValue=false omits the element only when the value is null; FromSession
        /// substitutes an empty string, so sessions built there always emit it.
        /// </summary>
        [DataMember(EmitDefaultValue=false)]
        public string ExtendedStatus { get; set; }

        [DataMember]
        public CapabilitiesDictionary Capabilities { get; set; }

        [DataMember]
        public int? WakeAfter { get; set; }

        [DataMember]
        public uint ServerPort { get; set; }

        [DataMember]
        public string WakePattern { get; set; }

        [DataMember]
        public string WakeRequestUri { get; set; }

        [DataMember]
        public string RegistrationServerName { get; set; }

        [DataMember]
        public uint? UnWakeableSleepPeriod { get; set; }

        [DataMember]
        public long WakeableIn { get; set; }

        /// <summary>
        /// The data contract serializer does not run constructors, so this is what gives
        /// Capabilities a non-null dictionary when the payload has no Capabilities element.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext ctx)
        {
            Capabilities = new CapabilitiesDictionary();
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
            output.Append("\nNonce: ").Append(this.Nonce);
            output.Append("\nExpires: ").Append(this.Expires);
            // Status is nullable, so a missing value prints as an empty string.
            output.Append("\nStatus: ").Append(this.Status.ToString());
            output.Append("\nExtended Status: ").Append(this.ExtendedStatus);
            output.Append("\nKA Server Name: ").Append(this.KeepAliveServerName);
            output.Append("\nServer Port: ").Append(this.ServerPort);
            output.Append("\nKaPeriod: ").Append(this.KAPeriod);
            output.Append("\nVersion Number: ").Append(this.Version);
            output.Append("\nWake After: ").Append(this.WakeAfter);
            output.Append("\nWake Pattern: ").Append(this.WakePattern);
            output.Append("\nWake Request Uri: ").Append(this.WakeRequestUri);
            output.Append("\nUnWakeableSleepPeriod: ").Append(this.UnWakeableSleepPeriod);
            output.Append("\nWakeableIn: ").Append(this.WakeableIn);

            output.Append("\nRegistration Server Name: ").Append(this.RegistrationServerName);
            return output.ToString();
        }

        public static RegistrationSession FromSession(Session session)
        {
            if (session == null)
            {
                return null;
            }

            RegistrationSession regSession = new RegistrationSession();

            regSession.SessionId = session.SessionId.ToString();
            regSession.Nonce = session.Nonce;
            regSession.NextSequenceNumber = session.NextSequenceNumber;
            regSession.AccessKey = session.AccessKey;
            // Assigns the Session's own dictionary rather than a copy, so later changes through
            // either object show up in both.
            regSession.Capabilities = session.Capabilities;
            // Sends the milliseconds left until expiry, rounded to no decimals. A session expiring
            // 90.4 s from now gives "90400", an already expired one gives a negative count, and an
            // unset DateTime.MinValue gives an empty string.
            regSession.Expires = session.Expires.Equals(DateTime.MinValue) ? string.Empty : session.Expires.Subtract(DateTime.UtcNow).TotalMilliseconds.ToString("F0");
            regSession.ExtendedStatus = session.ExtendedStatus??string.Empty;
            regSession.KAPeriod = (int)session.KAPeriod;
            // Each AppSettings lookup in this method returns null if its key is absent.
            regSession.KeepAliveServerName = ConfigurationManager.AppSettings[Constants.Configuration.KA_SERVER_NAME];
            regSession.SessionKeySeed = session.SessionKeySeed;
            regSession.Status = (int)session.Status;
            regSession.Version = session.VersionNumber;
            regSession.WakeAfter = session.WakeAfter;
            regSession.UnWakeableSleepPeriod = session.UnWakeableSleepPeriod;
            regSession.ServerPort = Constants.Configuration.DEFAULT_KA_SERVER_PORT;
            // Derived from Nonce, SessionId and SessionKeySeed, then sent as base64 text.
            regSession.WakePattern = Convert.ToBase64String(CommonUtility.GetWakePattern(session.Nonce, session.SessionId, session.SessionKeySeed));
            regSession.WakeRequestUri = ConfigurationManager.AppSettings[Constants.Configuration.WAKE_SERVICE_URI];
            regSession.RegistrationServerName = ConfigurationManager.AppSettings[Constants.Configuration.REGISTRATION_SERVER_NAME];

            // Follows the same rule as Session.WakeableIn, except that a SleepEnteredAt in the
            // future is used as is rather than clamped to now. A SLEEPING session that entered
            // sleep 10 s ago with a 60 s period gives about 50, truncated toward zero; one that
            // entered 70 s ago gives -1.
            DateTime wakeableAt = session.SleepEnteredAt.AddSeconds(session.UnWakeableSleepPeriod);
            DateTime now = DateTime.UtcNow;
            if (session.Status.Equals(WakeService.Model.Status.SLEEPING) && wakeableAt > now)
            {
                regSession.WakeableIn = (long)wakeableAt.Subtract(now).TotalSeconds;
            }
            else
            {
                regSession.WakeableIn = Constants.Configuration.DEFAULT_WAKEABLE_IN;
            }
            return regSession;
        }

        public static Session ToSession(RegistrationSession regSession)
        {
            if (regSession == null)
            {
                return null;
            }

            // The object initializer runs after the Session constructor, so Subscribers and
            // timestamps keep their constructor values, and a null Capabilities is ignored by its
            // setter, leaving the empty dictionary. A non-empty SessionId that is not a valid GUID
            // makes Guid.Parse throw. The (uint) and (int) casts of nullable members throw
            // InvalidOperationException when KeepAlivePeriod, Version, WakeAfter or
            // UnWakeableSleepPeriod is absent.
            return new Session
            {
                SessionId = string.IsNullOrEmpty(regSession.SessionId) ? Guid.Empty : Guid.Parse(regSession.SessionId),
                AccessKey = regSession.AccessKey,
                Capabilities = regSession.Capabilities,
                Expires = DateTime.MinValue,
                ExtendedStatus = regSession.ExtendedStatus,
                KAPeriod = (uint)regSession.KAPeriod,
                NextSequenceNumber = regSession.NextSequenceNumber,
                Nonce = regSession.Nonce,
                ServerIpAddress = regSession.KeepAliveServerName,
                SessionKeySeed = regSession.SessionKeySeed,
                Status = (Status)Enum.ToObject(typeof(Status), regSession.Status),
                VersionNumber = (uint)regSession.Version,
                WakeAfter = (int)regSession.WakeAfter,
                UnWakeableSleepPeriod = (uint)regSession.UnWakeableSleepPeriod,
            };
        }
    }
}
