/*
 * Describes a disposable admin connection with asynchronous connect, cancel and release,
 * communication settings, creation of per-command contexts, a flag for ongoing communication, and
 * tracing.
 */
using System;
using System.Threading.Tasks;

namespace Sellalor.MaxDb.Dbm
{
    public interface IConnection : IDisposable
    {
        Task ConnectAdminAsync(string dbname, string dbroot, string pgm);
        Task CancelAsync();
        Task ReleaseAsync();
        void ConfigureCommunicationSettings(DbAdminClientSettings settings, string code, string replytreatment);
        /// <summary>
        /// The returned context is typed as object, the same as the context parameter of
        /// IAsyncCommandWithContextHandler.
        /// </summary>
        object CreateCommandContext(bool noCompression);
        bool InCommunication { get; }
        void TraceConnection(Tracing.ITraceWriter traceWriter);
    }
}
