/*
 * Wire forms of a session for wake requests. WakeRequestSession copies a Session into strings and
 * numbers, with dates as ISO 8601 UTC text. Both it and NotificationSession serialize under the
 * element name Session with an empty namespace. NotificationSession adds a trusted-service id that
 * stays out of the serialized form, and NotificationList serializes a list of them as Sessions.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System;
using WakeService.Common;
using WakeService.Model;

namespace WakeService.WakeRequest.Model
{
    [DataContract(Name = "Session", Namespace="")]
    public class WakeRequestSession
    {
        [DataMember]
        public string LastStateChange{ get; set; }

        [DataMember]
        public int Status { get; set; }

        [DataMember]
        public string ExtendedStatus { get; set; }

        [DataMember(Name="Id")]
        public string SessionId { get; set; }
        
        [DataMember]
        public long WakeableIn { get; set; }

        /// <summary>
        /// Written out even when it holds its default value.
        /// </summary>
        [DataMember(IsRequired=false, EmitDefaultValue=true)]
        public string LastKAReceived { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = true,
            Name="KeepAlivePeriod")]
        public int KAPeriod { get; set; }

        /// <summary>
        /// Reachable only from subclasses; outside code gets instances through FromSession.
        /// </summary>
        protected WakeRequestSession()
        {
        }

        protected WakeRequestSession(Session session)
        {
            this.SessionId = session.SessionId.ToString();
            // The enum's integer code goes on the wire, so SLEEPING is sent as 1.
            this.Status = (int)session.Status;
            // A null extended status becomes an empty string, so the field is never null here.
            this.ExtendedStatus = session.ExtendedStatus == null ?
                String.Empty : session.ExtendedStatus;
            // Database dates come in with unspecified kind; ISO8601UniversalDate takes them as
            // local time and converts them to UTC.
            this.LastStateChange =  CommonUtility.ISO8601UniversalDate(
                session.LastStateChange);
            this.LastKAReceived = CommonUtility.ISO8601UniversalDate(
                    session.LastKAReceived);
            this.KAPeriod = (int)session.KAPeriod;
            this.WakeableIn = session.WakeableIn;
        }

        /// <summary>
        /// Copies every serialized member one by one; the strings are shared, not duplicated.
        /// </summary>
        protected WakeRequestSession(WakeRequestSession copyFrom)
        {
            this.SessionId = copyFrom.SessionId;
            this.Status = copyFrom.Status;
            this.ExtendedStatus = copyFrom.ExtendedStatus;
            this.LastStateChange = copyFrom.LastStateChange;
            this.LastKAReceived = copyFrom.LastKAReceived;
            this.KAPeriod = copyFrom.KAPeriod;
            this.WakeableIn = copyFrom.WakeableIn;
        }

        /// <summary>
        /// Returns null for null input rather than throwing.
        /// </summary>
        public static WakeRequestSession FromSession(Session session)
        {
            if (session == null)
                return null;

            WakeRequestSession wakeSession = new WakeRequestSession(session);

            return wakeSession;
        }

    }

    [DataContract(Name="Session", Namespace="")]
    public class NotificationSession : WakeRequestSession
    {
        /// <summary>
        /// Kept in memory only; the serializer neither writes nor reads it.
        /// </summary>
        [IgnoreDataMember]
        public string TrustedServiceId { get; set; }

        public NotificationSession()
        {
        }

        protected NotificationSession(Session session, string trustedServiceId)
            : base(session)
        {
            TrustedServiceId = trustedServiceId;
        }

        /// <summary>
        /// Also copies the trusted-service id, which the base copy constructor does not handle.
        /// </summary>
        public NotificationSession(NotificationSession copyFrom) 
            : base(copyFrom)
        {
            this.TrustedServiceId = copyFrom.TrustedServiceId;
        }
        
        public static NotificationSession FromSession(Session session, string trustedServiceId)
        {
            if (session == null)
                return null;

            NotificationSession wakeSession = new NotificationSession(session, trustedServiceId);

            return wakeSession;
        }
    }

    /// <summary>
    /// Serializes as a Sessions element with one Session element per item.
    /// </summary>
    [CollectionDataContract(Namespace = "", Name = "Sessions")]
    public class NotificationList : List<NotificationSession>
    {
        public NotificationList() { }
        public NotificationList(IEnumerable<NotificationSession> list)
            : base(list)
        {
        }
    }
}
