/*
 * Exception type that adds no data of its own, carrying only a message and an optional inner
 * exception.
 */
using System;
using System.Runtime.Serialization;

namespace Sellalor.MaxDb.Dbm.Jni
{
    [Serializable]
    public class JavaBridgeException : Exception
    {
        public JavaBridgeException()
        {
        }

        public JavaBridgeException(string message)
            : base(message)
        {
        }

        public JavaBridgeException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Serialization constructor for the Serializable attribute, letting the base class restore
        /// the message and inner exception.
        /// </summary>
        protected JavaBridgeException(
          SerializationInfo info,
          StreamingContext context)
            : base(info, context)
        {
        }
    }
}
