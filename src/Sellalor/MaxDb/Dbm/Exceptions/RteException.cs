/*
 * Exception that carries two integer codes along with its message. Every constructor chains to the
 * four-argument one, which stores both codes, and the overloads without an error code pass the
 * fixed value 0xFD3C.
 */
using System;
using System.Runtime.Serialization;

namespace Sellalor.MaxDb.Dbm.Exceptions;

[Serializable]
public class RteException : Exception
{
    public int ErrorCode { get; }
    public int ReturnCode { get; }

    public RteException(string message, int returnCode)
        : this(message, 0xFD3C, returnCode, null) { }

    public RteException(string message, int returnCode, Exception inner)
        : this(message, 0xFD3C, returnCode, inner) { }

    public RteException(string message, int errorCode, int returnCode)
        : this(message, errorCode, returnCode, null) { }

    public RteException(string message, int errorCode, int returnCode, Exception? inner)
        : base(message, inner)
    {
        ErrorCode = errorCode;
        ReturnCode = returnCode;
    }

#pragma warning disable SYSLIB0051
    protected RteException(SerializationInfo info, StreamingContext context)
        : base(info, context) { }
#pragma warning restore SYSLIB0051
}
