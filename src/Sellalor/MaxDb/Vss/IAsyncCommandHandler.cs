/*
 * A handler that processes one command type, returning a task for the handling.
 */
using System.Threading.Tasks;

namespace Sellalor.MaxDb.Vss
{
    public interface IAsyncCommandHandler<in TCommand>
    {
        Task HandleAsync(TCommand command);
    }
}
