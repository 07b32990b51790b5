/*
 * Defines an exception that carries an HTTP status code, a numeric sub-status and a reason phrase,
 * and keeps those three values through serialization. GetObjectData writes them and the protected
 * deserialization constructor reads them back under the same key names, so the two must change
 * together.
 */
using System;
using System.Net;
using System.Runtime.Serialization;

namespace WakeService.Common.Exceptions
{
    /// <summary>
    /// The attribute alone does not carry the added properties; GetObjectData and the protected
    /// constructor do that.
    /// </summary>
    [Serializable()]
    public class ServiceException : Exception
    {
        public int SubStatusCode
        {
            get;
            private set;
        }

        public string ReasonPhrase
        {
            get;
            private set;
        }

        public HttpStatusCode StatusCode
        {
            get;
            private set;
        }

        public ServiceException()
        {
        }

        public ServiceException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// The reason phrase also becomes Message; only this constructor sets the three properties.
        /// </summary>
        public ServiceException(HttpStatusCode statusCode, int subStatusCode, string reasonPhrase)
            : base (reasonPhrase)
        {
            this.StatusCode = statusCode;
            this.ReasonPhrase = reasonPhrase;
            this.SubStatusCode = subStatusCode;
        }

        public ServiceException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Reads the keys GetObjectData writes; GetInt32 or GetString throws if a key is absent, so
        /// data serialized without them cannot be restored.
        /// </summary>
        protected ServiceException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            this.StatusCode = (HttpStatusCode)info.GetInt32("StatusCode");
            this.SubStatusCode = info.GetInt32("SubStatusCode");
            this.ReasonPhrase = info.GetString("ReasonPhrase");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // The status code is stored as its int value and cast back on read, so any numeric
            // value, named or not, round-trips.
            info.AddValue("StatusCode", (int)this.StatusCode);
            info.AddValue("SubStatusCode", this.SubStatusCode);
            info.AddValue("ReasonPhrase", this.ReasonPhrase);
        }

        /// <summary>
        /// Prints the three properties only, without Message, stack trace or inner exception; after
        /// other constructors this reads "StatusCode: 0 ErrorCode: 0 Reason: ".
        /// </summary>
        public override string ToString()
        {
            return "StatusCode: " + this.StatusCode.ToString() + " ErrorCode: " + this.SubStatusCode + " Reason: " + this.ReasonPhrase;
        }
    }
}
