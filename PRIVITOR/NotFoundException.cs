/*
 * Defines a serializable exception for something that was not found; its four constructors pass
 * nothing, a message, a message with an inner exception, or serialization data straight to
 * Exception.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace PRIVITOR
{
    [Serializable()]
    public  class NotFoundException : Exception
    {
        public NotFoundException() : base() 
        { 
        }
 
        public NotFoundException(string message) :base(message)
        { 
        }
 
        public NotFoundException(string message, System.Exception InnerException) 
            : base(message, InnerException)
        { 
        }
        public NotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
