using System;
using System.Threading.Tasks;
using Sellalor.MaxDb.Dbm.Exceptions;
using Sellalor.MaxDb.Dbm.Sessions;
using Sellalor.Maxdb.Vss.Standalone.Handlers.Backup.Snapshots;

/// <summary>
/// Drives the database administration commands needed around a snapshot backup.
/// </summary>
internal sealed class SnapshotBackupSession : IDisposable {
    /// <summary>
    /// Provides new <see cref="IDbAdminSession"/> instances.
    /// </summary>
    private readonly IDbmSessionManager factory;

    /// <summary>
    /// Represents the unique identifier for a database snapshot within the <see cref="SnapshotBackupSession"/> instance.
    /// </summary>
    private readonly string snapshotId;

    /// <summary>
    /// The admin session held open between starting a backup and releasing it.
    /// </summary>
    private IDbAdminSession? session;

    /// <summary>
    /// Initializes a new instance of the <see cref="SnapshotBackupSession"/> class with the specified session manager and snapshot identifier.
    /// </summary>
    /// <param name="factory">The manager that opens admin sessions.</param>
    /// <param name="snapshotId">The identifier of the snapshot to be used for backup operations.</param>
    /// <exception cref="ArgumentException">Thrown when the provided snapshotId is null or whitespace.</exception>
    /// <exception cref="ArgumentNullException">Thrown when the session manager is null.</exception>
    public SnapshotBackupSession(IDbmSessionManager factory, String snapshotId) {
        // Whitespace-only ids are rejected because the id is embedded directly in every command
        // string.
        if (String.IsNullOrWhiteSpace(snapshotId)) {
            throw new ArgumentException("Snapshot ID cannot be null or empty", nameof(snapshotId));
        }

        this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
        this.snapshotId = snapshotId;
    }

    /// <summary>
    /// Opens a new admin session.
    /// </summary>
    /// <returns>A task whose result is the new session.</returns>
    private Task<IDbAdminSession> OpenSessionAsync() {
        return this.factory.GetSessionAsync();
    }

    /// <summary>
    /// Retrieves the held administration session after checking that it is connected.
    /// </summary>
    /// <returns>A task that represents the asynchronous operation. The task result contains an instance of <see cref="IDbAdminSession"/>.</returns>
    /// <exception cref="InvalidBackupStateException">
    /// Thrown when no session is held or it is not connected.
    /// </exception>
    private async Task<IDbAdminSession> RequireAdminSession() {
        if (this.session == null) {
            throw new InvalidBackupStateException("Admin session not instantiated");
        }

        if (!await this.session.IsConnectedAsync().ConfigureAwait(false)) {
            throw new InvalidBackupStateException("Admin session could not be established");
        }

        return this.session;
    }

    /// <summary>
    /// Checks whether the database reports itself as online.
    /// </summary>
    /// <returns>True if the database state contains ONLINE; otherwise, false.</returns>
    public async Task<Boolean> IsDatabaseOnlineAsync() {
        using var adminSession = await this.OpenSessionAsync().ConfigureAwait(false);

        var response = await adminSession.SendCommandAsync("state").ConfigureAwait(false);

        // This is an unnormalized substring test on the raw reply, unlike VerifyDatabaseAsync. It
        // does not reject ADMIN.
        return response.Contains("ONLINE");
    }

    /// <summary>
    /// Verifies that the database is online and not in admin mode.
    /// </summary>
    /// <returns>A task that represents the asynchronous operation.</returns>
    /// <exception cref="InvalidDbStateException">
    /// Thrown if the database is not in the expected state.
    /// </exception>
    private async Task VerifyDatabaseAsync() {
        using var adminSession = await this.OpenSessionAsync().ConfigureAwait(false);

        var response = await adminSession.SendCommandAsync("state").ConfigureAwait(false);

        // Strips the console prompt and quoting wrapped around the reply, so that only the state
        // text is tested and shown in the exception message.
        response = response
            .Replace("\"\\", String.Empty)
            .Replace("dbm> \"", String.Empty)
            .Trim('\n');

        // The database must report ONLINE and must not report ADMIN. An ADMIN reply fails even
        // when ONLINE also appears, and an empty reply fails because it lacks ONLINE.
        if (!response.Contains("ONLINE") || response.Contains("ADMIN")) {
            throw new InvalidDbStateException("Database instance were not running as expected " + response);
        }
    }

    /// <summary>
    /// Inspects the backup history of the snapshot and resets it when it is missing, unusable or cannot be read.
    /// </summary>
    /// <returns>A task representing the asynchronous operation.</returns>
    public async Task EnterBackupModeAsync() {
        var sessionInvalid = false;

        using var adminSession = await this.OpenSessionAsync().ConfigureAwait(false);

        try {
            var snapshots = await adminSession.SendCommandAsync($"backup_hist_list history {this.snapshotId}").ConfigureAwait(false);
            var snapshotSource = ArrayHelpers.FirstOrDefaultItem(snapshots.Split('\n'));

            // Only the first line is parsed as the source. An empty reply, or a first line without
            // the "Source: " prefix, counts as an unusable history.
            if (String.IsNullOrEmpty(snapshotSource) || !snapshotSource.StartsWith("Source: ")) {
                sessionInvalid = true;
            } else {
                var sourceId = snapshotSource.Replace("Source: ", String.Empty).Trim();

                // The history counts as usable only when it shows restored = true and resequenced
                // = false, and its source matches this snapshot. If any of these fails, the log is
                // resynced and the history is reset.
                if (!(snapshots.Contains("restored = true") && snapshots.Contains("resequenced = false")
                                                            && sourceId.Equals(this.snapshotId))) {
                    await adminSession.SendCommandAsync($"resync log {this.snapshotId}").ConfigureAwait(false);
                    sessionInvalid = true;
                }
            }
        }
        catch (DbmException e) {
            // Only DBM 1026 and DBM 1037 are treated as a missing or unreadable history, which
            // then leads to a reset. Any other DbmException propagates, and no reset is sent.
            if (!(
                  e.ErrorId == "DBM 1026" || e.ErrorId == "DBM 1037"
                )) {
                throw;
            }

            sessionInvalid = true;
        }

        if (sessionInvalid) {
            // This runs on the same short-lived session, before it is disposed at the end of the
            // method. It is reached on every path except a rethrown exception or a usable history.
            await adminSession.SendCommandAsync($"backup_hist_delete save {this.snapshotId}").ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Verifies the database, prepares its backup history and opens the admin session that is held for the backup.
    /// </summary>
    /// <returns>A task representing the asynchronous operation.</returns>
    /// <exception cref="InvalidBackupStateException">Thrown if a conflicting session is already active.</exception>
    public async Task BeginBackupAsync() {
        // Only one held session may exist at a time. A second Begin without an intervening release
        // would otherwise leak the first session.
        if (this.session != null) {
            throw new InvalidBackupStateException("Conflicting admin session");
        }

        // The verification and history steps each use their own session. The held session is
        // opened only after both succeed, so a failure here leaves no session held.
        await this.VerifyDatabaseAsync().ConfigureAwait(false);
        await this.EnterBackupModeAsync().ConfigureAwait(false);

        this.session = await this.factory.GetSessionAsync().ConfigureAwait(false);

        // The commands are order-dependent: util_connect must come before backup_source_create on
        // the same held session.
        await this.session.SendCommandAsync("util_connect").ConfigureAwait(false);
        await this.session.SendCommandAsync($"backup_source_create {this.snapshotId}").ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a command for the snapshot with the given argument and closes the held session.
    /// </summary>
    /// <param name="argument">The argument appended to the command.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    /// <exception cref="InvalidBackupStateException">Thrown when no session is held or it is not connected.</exception>
    public async Task ExecuteCommandAndCloseAsync(String argument) {
        if (this.session == null) {
            throw new InvalidBackupStateException("Admin session not instantiated");
        }

        // The check against session above already rejects an absent session. RequireAdminSession
        // adds the connection check.
        var adminSession = await this.RequireAdminSession().ConfigureAwait(false);

        await adminSession.SendCommandAsync($"backup_hist_delete log {this.snapshotId} {argument}").ConfigureAwait(false);

        // The session is disposed and cleared only after the command succeeds. If the command
        // throws, the session stays held until a release call or Dispose.
        this.session.Dispose();
        this.session = null;
    }

    /// <summary>
    /// Sends the closing command over the held session and releases it.
    /// </summary>
    /// <returns>A task representing the asynchronous operation.</returns>
    /// <exception cref="InvalidBackupStateException">Thrown when no session is held or it is not connected.</exception>
    public async Task CloseSessionAsync() {
        if (this.session == null) {
            throw new InvalidBackupStateException("Admin session not instantiated");
        }

        var adminSession = await this.RequireAdminSession().ConfigureAwait(false);

        await adminSession.SendCommandAsync("db_offline").ConfigureAwait(false);

        // The session is cleared only after db_offline succeeds. This is what lets Dispose detect
        // a failed close and dispose the session itself.
        this.session.Dispose();
        this.session = null;
    }

    /// <summary>
    /// Releases the backup lock of the snapshot and always releases the held session.
    /// </summary>
    /// <returns>A task that represents the asynchronous operation.</returns>
    /// <exception cref="InvalidBackupStateException">Thrown when no session is held or it is not connected.</exception>
    public async Task ReleaseBackupLockAsync() {
        try {
            var adminSession = await this.RequireAdminSession().ConfigureAwait(false);

            await adminSession.SendCommandAsync($"backup_hist_delete log {this.snapshotId}").ConfigureAwait(false);
        }
        catch (DbmException e) {
            // A DBM 1026 reply is ignored, so releasing a lock that no longer exists still
            // succeeds. The finally block drops the held session in every case, including when
            // RequireAdminSession throws.
            if (e.ErrorId != "DBM 1026") throw;
        }
        finally {
            this.session?.Dispose();
            this.session = null;
        }
    }

    /// <summary>
    /// Sends the wait command for the snapshot over the held session and releases it.
    /// </summary>
    /// <param name="waitSeconds">The seconds passed to the wait command.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    /// <exception cref="InvalidBackupStateException">Thrown when no session is held or it is not connected.</exception>
    public async Task ReleaseSessionAsync(Int32 waitSeconds) {
        var adminSession = await this.RequireAdminSession().ConfigureAwait(false);

        // The snapshot id fills placeholder {0} and waitSeconds fills {1}, the seconds value.
        // For example, waitSeconds 30 yields "IN 30 SECONDS".
        await adminSession.SendCommandAsync(String.Format("sqlcli \"WAIT FOR BACKUP HISTORY PRIMARY BY PROCESS {0} REFERENCING AFTER PVC EXECUTION IN {1} SECONDS\"", this.snapshotId, waitSeconds))
            .ConfigureAwait(false);

        // The null-forgiving operator holds because RequireAdminSession has already thrown if the
        // session was null.
        this.session!.Dispose();
        this.session = null;
    }

    /// <summary>
    /// Releases all resources used by the current instance of the <see cref="SnapshotBackupSession"/> class.
    /// </summary>
    public void Dispose() {
        if (this.session != null) {
            try {
                // Blocks synchronously on the async close, because Dispose cannot await. Any
                // failure is swallowed so that disposal always goes on to release the session
                // below.
                this.CloseSessionAsync().GetAwaiter().GetResult();
            } catch {
            }
        }

        // This is reached when CloseSessionAsync threw before it could clear the field. It makes
        // sure the held session is disposed exactly once.
        this.session?.Dispose();
        this.session = null;
    }

    /// <summary>
    /// Switches the database into admin mode if needed, prepares its backup history and starts the backup.
    /// </summary>
    /// <returns>A task representing the asynchronous operation.</returns>
    public async Task StartBackupAsync() {
        using (var adminSession = await this.OpenSessionAsync().ConfigureAwait(false)) {
            var response = await adminSession.SendCommandAsync("state").ConfigureAwait(false);
            // db_admin is sent only when the state does not already report ADMIN. This avoids
            // switching a database that is already in admin mode.
            if (!response.Contains("ADMIN")) {
                await adminSession.SendCommandAsync("db_admin").ConfigureAwait(false);
            }
        }

        // The history is prepared between the admin switch and backup creation. Each of these
        // three steps opens and disposes its own session, so no session is held afterwards.
        await this.EnterBackupModeAsync().ConfigureAwait(false);

        using (var adminSession = await this.OpenSessionAsync().ConfigureAwait(false)) {
            await adminSession.SendCommandAsync("util_connect").ConfigureAwait(false);
            await adminSession.SendCommandAsync($"backup_create {this.snapshotId}").ConfigureAwait(false);
        }
    }
}
