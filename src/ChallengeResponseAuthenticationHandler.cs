/*
 * Authenticates a DBM session by splitting the command's logon data into a user name and password,
 * then running a ChallengeAuthenticator over the configured methods with the session context and
 * command handler. An AuthenticationException does not escape. Instead a new DbmCommand, built
 * from the original command and a resource text followed by the logon data, is sent through the
 * same handler. Any other exception from the authenticator propagates unchanged.
 */
using Sellalor.MaxDb.Dbm;
using Sellalor.MaxDb.Dbm.Authentication;
using System.Collections.Generic;
using System.Security.Authentication;
using System.Threading.Tasks;

internal sealed class ChallengeResponseAuthenticationHandler : AuthenticationHandlerBase
{
    private readonly IEnumerable<AuthenticationMethod> methods;

    public ChallengeResponseAuthenticationHandler()
      : this(CreateDefaultMethods())
    {
    }

    public ChallengeResponseAuthenticationHandler(IEnumerable<AuthenticationMethod> methods)
      : base()
    {
      // The sequence is stored by reference as given, and its order is the order the authenticator
      // receives.
      this.methods = methods;
    }

    /// <summary>
    /// The methods are passed to ChallengeAuthenticator in this order.
    /// </summary>
    public static IEnumerable<AuthenticationMethod> CreateDefaultMethods()
    {
      return new Sha256ChallengeMethod[3]
      {
        new PlainChallengeMethod(),
        new Sha256ChallengeMethod(),
        new MultiKeyChallengeMethod()
      };
    }

    /// <summary>
    /// The method set of the dbroot connection: the same methods, in the same order.
    /// </summary>
    public static IEnumerable<AuthenticationMethod> CreateDbRootMethods() => CreateDefaultMethods();

    public override async Task HandleAuthenticationAsync(AuthenticationCommand command, object context, IAsyncCommandWithContextHandler<DbmCommand> handler)
    {
      var (userName, password) = SplitUserAndUpperPassword(command.LogonData);
      // The fallback command is sent only after the try/catch has finished, so an exception it
      // throws is not caught here and reaches the caller.
      bool failed = false;
      try
      {
        await new ChallengeAuthenticator(context, handler, methods).AuthenticateAsync(userName, password).ConfigureAwait(false);
      }
      catch (AuthenticationException)
      {
        failed = true;
      }
      if (failed)
        await handler.HandleCommandAsync(new DbmCommand(command, Resources.GetString(-1216002239) + command.LogonData), context).ConfigureAwait(false);
    }
}
