/*
 * Authenticates a DBM command by handing it to the host's current authentication handler, and
 * retries until a call completes or the host declines the failure. The host is cleaned up once
 * before the loop. The AuthenticationHandler property is read again on each pass, so each retry
 * uses whatever handler the host holds at that moment.
 */
using Sellalor.MaxDb.Dbm;
using Sellalor.MaxDb.Dbm.Authentication;
using System;
using System.Threading.Tasks;
using Sellalor.MaxDb.Dbm.Exceptions;

internal sealed class AuthenticationHandler : IAuthenticationHandler
{
    private readonly AuthenticationHost _host;

    public AuthenticationHandler(AuthenticationHost host)
    {
        this._host = host;
    }

    public async Task HandleAuthenticationAsync(
        AuthenticationCommand authenticationCommand,
        object context,
        IAsyncCommandWithContextHandler<DbmCommand> nextHandler)
    {
        // The handler set goes back to its default before the first try.
        this._host.Cleanup();
        // There is no attempt limit: the loop ends only when a call completes or an exception
        // escapes.
        while (true)
        {
            try
            {
                await this._host.AuthenticationHandler
                    .HandleAuthenticationAsync(authenticationCommand, context, nextHandler)
                    .ConfigureAwait(false);
                break;
            }
            catch (DbmException ex)
            {
                // The host decides for each DbmException whether to retry; a bare throw rethrows
                // it with its stack trace kept.
                if (!this._host.CanHandle(ex))
                    throw;
            }
        }
    }
}
