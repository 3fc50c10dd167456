/*
 * Another exception type with the same four constructors passing straight to Exception; it carries
 * nothing beyond the base message and inner exception, so only its type distinguishes it when
 * caught.
 */
using System;
using System.Runtime.Serialization;

namespace RyExportLibrary.Exceptions
{
    public class PostUriNotFoundException : Exception
    {
        public PostUriNotFoundException()
        {
        }

        public PostUriNotFoundException(string message) : base(message)
        {
        }

        public PostUriNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected PostUriNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
