/*
 * A sink for trace output that accepts plain message strings and exceptions.
 */
using System;

namespace Sellalor.MaxDb.Dbm.Tracing
{
    public interface ITraceWriter
    {
        void WriteTrace(string message);

        void TraceException(Exception exception);
    }
}
