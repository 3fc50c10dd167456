/*
 * Declares an exception type whose four constructors only forward to Exception, including the
 * protected serialization one; it adds no fields or behaviour, so callers tell it apart only by
 * its type.
 */
using System;
using System.Runtime.Serialization;

namespace RyExportLibrary.Exceptions
{
    public class OrganisationNotFoundException : Exception
    {
        public OrganisationNotFoundException()
        {
        }

        public OrganisationNotFoundException(string message) : base(message)
        {
        }

        public OrganisationNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected OrganisationNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
