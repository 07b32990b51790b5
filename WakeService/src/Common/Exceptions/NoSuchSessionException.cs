/*
 * Declares a serializable exception type that carries only an optional message and inner
 * exception, with no state of its own.
 */
using System;
using System.Runtime.Serialization;

namespace WakeService.Common.Exceptions
{
    [Serializable()]
    public class NoSuchSessionException : Exception
    {
        public NoSuchSessionException()
        {
        }

        public NoSuchSessionException(string message) : base(message)
        {
        }

        public NoSuchSessionException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Used when deserializing; the base constructor restores the message and inner exception,
        /// and since this type adds no fields, nothing more is read.
        /// </summary>
        protected NoSuchSessionException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
