/*
 * Exception for DBM communication failures. It derives from DbException, so callers that catch
 * database errors also catch it, and every constructor simply forwards to the base class.
 */
using System;
using System.Runtime.Serialization;

namespace Sellalor.MaxDb.Dbm.Exceptions
{
    [Serializable]
    public class CommunicationException : System.Data.Common.DbException
    {
        public CommunicationException()
        {
        }

        /// <summary>
        /// returnCode becomes the base ErrorCode.
        /// </summary>
        public CommunicationException(string message, int returnCode)
            : base(message, returnCode)
        {
        }

        public CommunicationException(string message, Exception inner)
            : base(message, inner)
        {
        }

        public CommunicationException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Deserialization constructor matching the Serializable attribute.
        /// </summary>
        protected CommunicationException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
