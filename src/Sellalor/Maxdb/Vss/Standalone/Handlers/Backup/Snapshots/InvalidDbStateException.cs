/*
 * Exception for an invalid database state, with the usual constructor set, including the protected
 * serialization constructor that the Serializable attribute needs for round-tripping.
 */
using System;
using System.Runtime.Serialization;

namespace Sellalor.Maxdb.Vss.Standalone.Handlers.Backup.Snapshots
{
  [Serializable]
  public class InvalidDbStateException : Exception
  {
    public InvalidDbStateException()
    {
    }

    public InvalidDbStateException(string message)
      : base(message)
    {
    }

    public InvalidDbStateException(string message, Exception inner)
      : base(message, inner)
    {
    }

    protected InvalidDbStateException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
    }
  }
}
