/*
 * Authentication handler that performs no exchange of its own: it passes the command and context
 * straight to the given handler and awaits it.
 */
using Sellalor.MaxDb.Dbm;
using Sellalor.MaxDb.Dbm.Authentication;
using System.Threading.Tasks;

internal sealed class PassThroughAuthenticationHandler : IAuthenticationHandler
{
    public async Task HandleAuthenticationAsync(
        AuthenticationCommand command, object context, IAsyncCommandWithContextHandler<DbmCommand> handler
    )
    {
        await handler.HandleCommandAsync(command, context).ConfigureAwait(continueOnCapturedContext: false);
    }
}
