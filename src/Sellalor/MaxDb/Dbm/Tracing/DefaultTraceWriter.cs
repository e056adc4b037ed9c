#if TRACE
namespace Sellalor.MaxDb.Dbm.Tracing
{
	using System;
	using System.Diagnostics;

	/// <summary>
	/// Default trace writer.
	/// </summary>
	public class DefaultTraceWriter : ITraceWriter
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="DefaultTraceWriter"/> class.
		/// </summary>
		public DefaultTraceWriter()
		{
		}

		/// <summary>
		/// Write out the trace for a command.
		/// </summary>
		/// <param name="message">Message to write out.</param>
		public void WriteTrace(string message)
		{
			Trace.Write(message);
		}

		/// <summary>
		/// Write out a exception.
		/// </summary>
		/// <param name="exception">Exception to write out.</param>
		public void TraceException(Exception exception)
		{
			Trace.WriteLine(exception.ToString());
		}
	}
}
#endif
