using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Common.Logging;
using Sellalor.MaxDb.Dbm.Sessions;
using Sellalor.MaxDb.Vss;

/// <summary>
/// Reads the data volumes and the log media of the database from a DBM session.
/// </summary>
internal static class BackupMetadataReader
{
    private const string DataVolumePrefix = "DATA_VOLUME_NAME_";

    /// <summary>
    /// Reads the data volume list; each entry line is "DATA_VOLUME_NAME_nnnn size type path", and the
    /// path is kept as the reply gives it, so volumes read at backup and at restore compare equal.
    /// owner names whose volumes are read (a run directory, a database name or a pending restore
    /// path) and only goes into the debug line.
    /// </summary>
    public static async Task<IEnumerable<DataVolumeInfo>> GetDataVolumesAsync(IDbAdminSession session, string owner, ILog log)
    {
        var reply = await session.SendCommandAsync(DbmCommands.DataVolumeList).ConfigureAwait(false);
        var volumes = new List<DataVolumeInfo>();
        foreach (var line in reply.Split('\n'))
        {
            var fields = line.Trim().Split(new[] { ' ', '\t' }, 4, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 4 || !fields[0].StartsWith(DataVolumePrefix))
                continue;

            var volume = new DataVolumeInfo
            {
                Number = uint.Parse(fields[0].Substring(DataVolumePrefix.Length)),
                Size = uint.Parse(fields[1]),
                Type = fields[2][0],
                Path = fields[3].Trim()
            };
            log?.Debug($"Data volume {volume.Number} of {owner}: {volume.Path} {volume.Type} {volume.Size}");
            volumes.Add(volume);
        }

        return volumes;
    }

    public static Task<IEnumerable<DataVolumeInfo>> GetVolumeInfoAsync(IDbAdminSession session, string owner, ILog log)
    {
        return GetDataVolumesAsync(session, owner, log);
    }

    /// <summary>
    /// Reads the media list; relative media paths are taken against the run directory.
    /// </summary>
    public static async Task<IEnumerable<FileLogInfo>> GetLogMediaAsync(IDbAdminSession session, string runDirectory, ILog log)
    {
        var reply = await session.SendCommandAsync(DbmCommands.MediaList).ConfigureAwait(false);
        return new List<FileLogInfo>(DbParsing.ParseMediaList(reply, runDirectory, log));
    }

    /// <summary>
    /// Makes the path absolute: a relative path is taken against baseDirectory, or the current
    /// directory when none is given.
    /// </summary>
    public static void ResolvePath(ref string path, string baseDirectory)
    {
        if (!Path.IsPathRooted(path))
            path = Path.Combine(baseDirectory ?? Directory.GetCurrentDirectory(), path);
        path = Path.GetFullPath(path);
    }
}
