/*
 * Exception for an invalid backup state, with the usual constructor set, including the protected
 * serialization constructor that the Serializable attribute needs for round-tripping.
 */
using System;
using System.Runtime.Serialization;

namespace Sellalor.Maxdb.Vss.Standalone.Handlers.Backup.Snapshots
{
  [Serializable]
  public class InvalidBackupStateException : Exception
  {
    public InvalidBackupStateException()
    {
    }

    public InvalidBackupStateException(string message)
      : base(message)
    {
    }

    public InvalidBackupStateException(string message, Exception inner)
      : base(message, inner)
    {
    }

    protected InvalidBackupStateException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
    }
  }
}
