/*
 * Supplies DBM admin sessions through a session provider that is built with this factory and is
 * recreated on demand after a reset. GetManager refuses access when the factory is not enabled.
 * When the settings ask for the JDBC driver, it configures the Java bridge once per process before
 * returning the provider. CreateSession uses the same setting to choose a JNI-based or
 * socket-based client, and it opens that client with the writer credentials.
 */
using System.Threading.Tasks;

using Common.Logging;

using Sellalor.Maxdb.Vss.Standalone;
using Sellalor.MaxDb.Dbm;
using Sellalor.MaxDb.Dbm.Jni;
using Sellalor.MaxDb.Dbm.Sessions;
using Sellalor.MaxDb.Vss;

internal sealed class DbAdminSessionFactory : IDbmSessionManager, IDbAdminSessionFactory<DbAdminSession>
{
    private readonly IWriterConfigurationService writerConfigurationService;

    private IDbmSessionProvider dbmSessionManager;

    /// <summary>
    /// This flag is static, so bridge setup is shared by every instance. It is set only after Setup
    /// returns, so a failed attempt is tried again on the next call.
    /// </summary>
    private static bool JniBridgeSetup;

    private readonly ILog logger;

    public DbAdminSessionFactory(ILogManager logManager, IWriterConfigurationService writerConfigurationService)
    {
        this.logger = logManager.GetLogger(typeof(DbAdminSessionFactory));
        this.writerConfigurationService = writerConfigurationService;
        this.dbmSessionManager = new DbmSessionManager<DbAdminSession>(this);
    }

    private IDbmSessionProvider GetManager()
    {
        // The check comes before the provider is recreated. After a reset, missing credentials
        // therefore raise NotSupportedException instead of building a provider.
        if (!Enabled)
        {
            throw new System.NotSupportedException(StringDecoder.Resolve(246380013));
        }

        // This recreates the provider that ResetSessionProvider disposed and nulled.
        this.dbmSessionManager ??= new DbmSessionManager<DbAdminSession>(this);

        // Null Settings counts the same as false: the socket path is used and the Java bridge is
        // never touched.
        if (writerConfigurationService.Settings?.UseJdbcDriver != true)
        {
            return this.dbmSessionManager;
        }

        if (JniBridgeSetup == false)
        {
            logger.Debug(StringDecoder.Resolve(246379785) + writerConfigurationService.DatabaseName);
            // These static lookup settings are assigned before the bridge configuration object is
            // built.
            DatabaseNameDbClientLibLookupExtensionElement.DefaultDatabaseName = writerConfigurationService.DatabaseName;
            RegistryBasedDbClientLibLookupExtensionElement.Log = logger;
            var jni = new JavaBridgeSetupByConfiguration(this.writerConfigurationService.GetConfiguration());
            // With no client library path, setup stops here and JniBridgeSetup stays false.
            if (jni.DbClientPath == null)
            {
                logger.Fatal(StringDecoder.Resolve(246379837));
                throw new System.InvalidOperationException(StringDecoder.Resolve(246380205));
            }

            JavaDbmBridge.Setup(jni);
            JniBridgeSetup = true;

            return this.dbmSessionManager;
        }
        else
        {
            return this.dbmSessionManager;
        }
    }

    /// <summary>
    /// After this, Enabled depends only on WriterCredentials, and GetManager creates a new provider.
    /// </summary>
    public void ResetSessionProvider()
    {
        this.dbmSessionManager?.Dispose();
        this.dbmSessionManager = null;
    }

    public Task<IDbAdminSession> GetSessionAsync()
    {
        return this.GetManager().GetSessionAsync();
    }

    public Task<IDbAdminSession> GetSessionAsync(System.Threading.CancellationToken token)
    {
        return this.GetManager().GetSessionAsync(token);
    }

    public bool Enabled { get
    {
        // While a provider exists, the factory stays enabled even if the credentials later become
        // null.
        if (this.dbmSessionManager != null)
        {
            return true;
        }

        return writerConfigurationService.WriterCredentials != null;
    } }

    /// <summary>
    /// This factory is handed to the provider in the constructor. WriterCredentials must be
    /// non-null here, or reading Username throws.
    /// </summary>
    public DbAdminSession CreateSession()
    {
        if (writerConfigurationService.Settings?.UseJdbcDriver == true)
        {
            return new DbAdminSession(JniDbAdminClientFactory.CreateDbConnection(StringDecoder.Resolve(246380242), writerConfigurationService.DatabaseName), writerConfigurationService.WriterCredentials.Username, writerConfigurationService.WriterCredentials.Password);
        }

        return new DbAdminSession(SocketDbAdminClientFactory.CreateDbConnection(StringDecoder.Resolve(246380242), writerConfigurationService.DatabaseName), writerConfigurationService.WriterCredentials.Username, writerConfigurationService.WriterCredentials.Password);
    }
}
