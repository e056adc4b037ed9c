/*
 * Declares a disposable source of admin sessions, handed out asynchronously, with or without a
 * cancellation token.
 */
namespace Sellalor.MaxDb.Dbm.Sessions
{
	using System;
	using System.Collections.Concurrent;
	using System.Threading;
	using System.Threading.Tasks;
	using Sellalor.MaxDb.Dbm;

	public interface IDbmSessionProvider : IDisposable
	{
		Task<IDbAdminSession> GetSessionAsync();
		/// <summary>
		/// Lets the caller cancel the wait through the token.
		/// </summary>
		Task<IDbAdminSession> GetSessionAsync(CancellationToken cancellationToken);
	}
}
