using Sellalor.MaxDb.Dbm;
using Sellalor.MaxDb.Dbm.Authentication;
using System.Threading.Tasks;

/// <summary>
/// The handler FailoverAuthenticationHost switches to on error 40590: no challenge exchange, only the plain
/// logon command carrying the logon data, as ChallengeResponseAuthenticationHandler sends after an AuthenticationException.
/// </summary>
internal sealed class PlainLogonAuthenticationHandler : IAuthenticationHandler
{
    public async Task HandleAuthenticationAsync(
        AuthenticationCommand command, object context, IAsyncCommandWithContextHandler<DbmCommand> handler
    )
    {
        await handler.HandleCommandAsync(new DbmCommand(command, Resources.GetString(-1216002239) + command.LogonData), context).ConfigureAwait(false);
    }
}
