using Sellalor.MaxDb.Dbm;
using Sellalor.MaxDb.Dbm.Authentication;
using System.Collections.Generic;
using System.Security.Authentication;
using System.Threading.Tasks;

/// <summary>
/// Tries challenge-response logon first. Only an AuthenticationException falls back to a plain
/// logon command carrying the logon data. Any other exception propagates.
/// </summary>
internal sealed class ChallengeResponseAuthenticationHandler : AuthenticationHandlerBase
{
    private readonly IEnumerable<AuthenticationMethod> handlers;

    public ChallengeResponseAuthenticationHandler()
      : this(CreateDefaultHandlers())
    {
    }

    public ChallengeResponseAuthenticationHandler(IEnumerable<AuthenticationMethod> handlers)
      : base()
    {
      this.handlers = handlers;
    }

    /// <summary>
    /// The handlers are passed to ChallengeAuthenticator in this order.
    /// </summary>
    public static IEnumerable<AuthenticationMethod> CreateDefaultHandlers()
    {
      return new Sha256ChallengeMethod[3]
      {
        new PlainChallengeMethod(),
        new Sha256ChallengeMethod(),
        new MultiKeyChallengeMethod()
      };
    }

    /// <summary>
    /// The handler set of the dbroot connection: the same methods, in the same order.
    /// </summary>
    public static IEnumerable<AuthenticationMethod> CreateDbRootHandlers() => CreateDefaultHandlers();

    public override async Task HandleAuthenticationAsync(AuthenticationCommand command, object context, IAsyncCommandWithContextHandler<DbmCommand> handler)
    {
      var (userName, password) = SplitUserAndUpperPassword(command.LogonData);
      bool failed = false;
      try
      {
        await new ChallengeAuthenticator(context, handler, handlers).AuthenticateAsync(userName, password).ConfigureAwait(false);
      }
      catch (AuthenticationException)
      {
        failed = true;
      }
      if (failed)
        await handler.HandleCommandAsync(new DbmCommand(command, Resources.GetString(-1216002239) + command.LogonData), context).ConfigureAwait(false);
    }
}
