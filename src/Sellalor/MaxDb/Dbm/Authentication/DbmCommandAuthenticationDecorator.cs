/*
 * Sits between the tracing decorator and the protocol-level handler in the pipelines that
 * SocketDbAdminClientFactory builds, and sends authentication commands to an
 * IAuthenticationHandler. The caller's context object travels unchanged on both paths, and the
 * wrapped handler is passed to the authentication handler, so that handler decides whether and how
 * the command reaches it.
 */
using System.Threading.Tasks;
using Sellalor.MaxDb.Dbm;

namespace Sellalor.MaxDb.Dbm.Authentication
{
    public class DbmCommandAuthenticationDecorator : IAsyncCommandWithContextHandler<DbmCommand>
    {
        private readonly IAsyncCommandWithContextHandler<DbmCommand> decoratedHandler;
        private readonly IAuthenticationHandler authenticationHandler;

        public DbmCommandAuthenticationDecorator(IAsyncCommandWithContextHandler<DbmCommand> decoratedHandler, IAuthenticationHandler authenticationHandler)
        {
            this.decoratedHandler = decoratedHandler;
            this.authenticationHandler = authenticationHandler;
        }

        /// <summary>
        /// When the factory returns an authentication command, the authentication handler receives
        /// the inner handler. Otherwise the command goes straight to the inner handler.
        /// </summary>
        public async Task HandleCommandAsync(DbmCommand command, object context)
        {
            var authenticationCommand = AuthenticationCommandFactory.AsAuthenticationCommand(command);
            if (authenticationCommand != null)
            {
                // Neither path falls back to the other, and an exception from either await
                // propagates to the caller.
                await authenticationHandler.HandleAuthenticationAsync(authenticationCommand, context, decoratedHandler).ConfigureAwait(false);
            }
            else
            {
                await decoratedHandler.HandleCommandAsync(command, context).ConfigureAwait(false);
            }
        }
    }
}
