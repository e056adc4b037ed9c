/*
 * A generic contract for asynchronously handling a reference-type command together with an untyped
 * context object.
 */
using System.Threading.Tasks;

namespace Sellalor.MaxDb.Dbm
{
    public interface IAsyncCommandWithContextHandler<T> where T : class
    {
        Task HandleCommandAsync(T command, object context);
    }
}
