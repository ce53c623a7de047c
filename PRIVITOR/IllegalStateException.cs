/*
 * Exception type whose four constructors pass their arguments unchanged to the matching base
 * Exception constructor, including the SerializationInfo and StreamingContext constructor used
 * during deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace PRIVITOR
{
    public class IllegalStateException : Exception
    {
        public IllegalStateException()
            : base()
        {
        }

        public IllegalStateException(string message)
            : base(message)
        {
        }

        public IllegalStateException(string message, Exception e)
            : base(message, e)
        {
        }

        public IllegalStateException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
