/*
 * Wraps a JNI session behind the connection interfaces. ConnectAdminAsync creates the session from
 * the configured hostname and database name. Cancel and release then forward to that session
 * synchronously and return completed tasks. Dispose releases the session and clears it.
 */
using System;
using System.Threading.Tasks;

namespace Sellalor.MaxDb.Dbm.Jni
{
    internal class JniConnection : IJniConnection, IConnection, IDisposable
    {
        private readonly IJniSessionFactory _sessionFactory;
        private readonly DbAdminClientSettings _settings;

        public JniConnection(IJniSessionFactory sessionFactory, DbAdminClientSettings settings)
        {
            _sessionFactory = sessionFactory;
            _settings = settings;
        }

        public IJniSession Session { get; private set; }

        /// <summary>
        /// dbroot and pgm are ignored; only the settings hostname and dbname reach the factory.
        /// </summary>
        public Task ConnectAdminAsync(string dbname, string dbroot, string pgm)
        {
            Session = _sessionFactory.CreateJniSession(_settings.Hostname, dbname);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Requires ConnectAdminAsync to have run first, since Session is otherwise null and this
        /// throws NullReferenceException.
        /// </summary>
        public Task CancelAsync()
        {
            Session.Cancel();
            return Task.CompletedTask;
        }

        public Task ReleaseAsync()
        {
            Session.Release();
            return Task.CompletedTask;
        }

        public void ConfigureCommunicationSettings(DbAdminClientSettings settings, string code, string replytreatment)
        {
        }

        /// <summary>
        /// noCompression is ignored; the context only points back to this connection.
        /// </summary>
        public object CreateCommandContext(bool noCompression)
        {
            return new JniConnectionContext()
            {
                Connection = this
            };
        }

        public void TraceConnection(Tracing.ITraceWriter traceWriter)
        {
        }

        public bool InCommunication { get; set; }
        
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Null-conditional, so disposing before connecting or disposing twice does not
                // throw, because Session is cleared after the first release.
                Session?.Release(); 
                Session = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
