/*
 * Internal exception carrying an optional message and inner exception; its constructors only
 * forward to Exception, and the protected one rebuilds an instance from serialization data.
 */
using System;
using System.Runtime.Serialization;

namespace RyExportLibrary.Exceptions
{
    internal class SpaceNotFoundException : Exception
    {
        public SpaceNotFoundException()
        {
        }

        public SpaceNotFoundException(string? message) : base(message)
        {
        }

        public SpaceNotFoundException(string? message, Exception? innerException) : base(message, innerException)
        {
        }

        protected SpaceNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
