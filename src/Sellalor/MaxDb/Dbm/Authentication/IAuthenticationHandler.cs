/*
 * Declares an asynchronous contract that processes an AuthenticationCommand using an untyped
 * context and a handler for DbmCommand objects.
 */
using System.Threading.Tasks;

namespace Sellalor.MaxDb.Dbm.Authentication
{
    public interface IAuthenticationHandler
    {
        Task HandleAuthenticationAsync(AuthenticationCommand command, object context, IAsyncCommandWithContextHandler<DbmCommand> commandHandler);
    }
}
