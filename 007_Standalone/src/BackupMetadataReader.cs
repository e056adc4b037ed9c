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
    /// Reads the data volume list; each entry line is "DATA_VOLUME_NAME_nnnn size type path", and a
    /// relative path is taken against the given directory.
    /// </summary>
    public static async Task<IEnumerable<DataVolumeInfo>> GetDataVolumesAsync(IDbAdminSession session, string directory, ILog log)
    {
        var reply = await session.SendCommandAsync(DbmCommands.XParamDataVolumeList).ConfigureAwait(false);
        var volumes = new List<DataVolumeInfo>();
        foreach (var line in reply.Split('\n'))
        {
            var fields = line.Trim().Split(new[] { ' ', '\t' }, 4, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 4 || !fields[0].StartsWith(DataVolumePrefix))
                continue;

            var path = fields[3].Trim();
            ResolvePath(ref path, directory);
            var volume = new DataVolumeInfo
            {
                Number = uint.Parse(fields[0].Substring(DataVolumePrefix.Length)),
                Size = uint.Parse(fields[1]),
                Type = fields[2][0],
                Path = path
            };
            log?.Debug($"Data volume {volume.Number}: {volume.Path} {volume.Type} {volume.Size}");
            volumes.Add(volume);
        }

        return volumes;
    }

    public static Task<IEnumerable<DataVolumeInfo>> GetVolumeInfoAsync(IDbAdminSession session, string directory, ILog log)
    {
        return GetDataVolumesAsync(session, directory, log);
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
