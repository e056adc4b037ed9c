#if TRACE
namespace Sellalor.MaxDb.Dbm.Tracing
{
	using System.Threading.Tasks;

	using Sellalor.MaxDb.Dbm;
	using Sellalor.MaxDb.Dbm.Exceptions;

	/// <summary>
	/// Decorator for <see cref="IAsyncCommandWithContextHandler{TCommand}"/> to log out the commands that have had tracing enabled.
	/// </summary>
	public class DbmCommandTraceDecorator : IAsyncCommandWithContextHandler<DbmCommand>
	{
		private readonly IAsyncCommandWithContextHandler<DbmCommand> decoratedHandler;

		private readonly ITraceWriter traceWriter;

		/// <summary>
		/// Initializes a new instance of the <see cref="DbmCommandTraceDecorator"/> class.
		/// </summary>
		/// <param name="decoratedHandler">Instance of the type being decorated.</param>
		/// <param name="traceWriter"><see cref="ITraceWriter"/> to use for writing the command out to.</param>
		public DbmCommandTraceDecorator(IAsyncCommandWithContextHandler<DbmCommand> decoratedHandler, ITraceWriter traceWriter)
		{
			this.decoratedHandler = decoratedHandler;
			this.traceWriter = traceWriter;
		}

		/// <inheritdoc />
		public async Task HandleCommandAsync(DbmCommand command, object context)
		{
			var adjustedCommand = command.Command;
			if (adjustedCommand.ToUpperInvariant().StartsWith("DB_STATE "))
			{
				// obfuscate the password for db_state commands - hard coded because this is for debugging only...
				var splitVals = adjustedCommand.Substring(10).Trim().Split(',');
				if (splitVals.Length == 2)
				{
					adjustedCommand = adjustedCommand.Replace(splitVals[1], "******");
				}
			}

			this.traceWriter.WriteTrace(string.Format(Resources.CommandTraceFormat, adjustedCommand));

			try
			{
				await this.decoratedHandler.HandleCommandAsync(command, context).ConfigureAwait(false);

				this.traceWriter.WriteTrace(string.Format(Resources.ResultTraceFormat, command.Result?.Text));
			}
			catch (RteException ex)
			{
				this.traceWriter.WriteTrace(Resources.FailureTraceText);
				if (command?.Result?.Exception != null)
				{
					this.traceWriter.TraceException(command.Result.Exception);
					throw command.Result.Exception;
				}
				else
				{
					this.traceWriter.TraceException(ex);
					throw;
				}
			}
			catch (DbmException ex)
			{
				this.traceWriter.WriteTrace(Resources.FailureTraceText);
				if (command?.Result?.Exception != null)
				{
					this.traceWriter.TraceException(command.Result.Exception);
					throw command.Result.Exception;
				}
				else
				{
					this.traceWriter.TraceException(ex);
					throw;
				}
			}
		}
	}
}
#endif
