/*
 * Answers an identify request by describing the writer's backup metadata. It adds a database
 * component with one database file and one log file, sets the restore method, and adds a
 * file-group component over one directory. Each file and the directory is created empty when
 * absent, so that every path exists before it is resolved and registered. When command.Metadata is
 * null, each metadata call is skipped, but the files and directory are still created.
 */
using System.IO;
using System.Threading.Tasks;
using Sellalor.MaxDb.Vss;
using Sellalor.Vss;

internal sealed class IdentifyCommandHandler:
    IAsyncCommandHandler<IdentifyCommand>
{
    private readonly IAsyncCommandHandler<IdentifyCommand> _nextHandler;

    public IdentifyCommandHandler(IAsyncCommandHandler<IdentifyCommand> nextHandler)
    {
        _nextHandler = nextHandler;
    }

    public Task HandleAsync(IdentifyCommand command)
    {
        command.Metadata?.AddComponent(VssComponentType.Database, null, StringDecoder.Resolve(246381224), StringDecoder.Resolve(246374516), false, true, true, true, VssComponentFlags.BackupRecovery);
        command.Metadata?.SetRestoreMethod(VssRestoreMethod.RestoreIfCanReplace, null, VssWriterRestore.Always, false);

        // File.Create returns an open stream, and disposing it at once leaves an empty file with
        // no handle held.
        if (!File.Exists(StringDecoder.Resolve(246381261)))
            File.Create(StringDecoder.Resolve(246381261)).Dispose();

        if (!File.Exists(StringDecoder.Resolve(246381278)))
            File.Create(StringDecoder.Resolve(246381278)).Dispose();

        var fileInfo = new FileInfo(StringDecoder.Resolve(246381261));
        string path = fileInfo.FullName;
        // The full path goes through BackupMetadataReader.ResolvePath by reference and is rebuilt
        // into a FileInfo. This way the directory and file name registered below come from the
        // resolved path.
        BackupMetadataReader.ResolvePath(ref path, null);
        fileInfo = new FileInfo(path);

        // Database files are marked as required both for backup and for the snapshot.
        command.Metadata?.AddDatabaseFiles(null, StringDecoder.Resolve(246381224), fileInfo.DirectoryName, fileInfo.Name, VssFileSpecificationBackupType.AllBackupRequired | VssFileSpecificationBackupType.AllSnapshotRequired);

        fileInfo = new FileInfo(StringDecoder.Resolve(246381278));
        path = fileInfo.FullName;
        BackupMetadataReader.ResolvePath(ref path, null);
        fileInfo = new FileInfo(path);
        command.Metadata?.AddDatabaseLogFiles(null, StringDecoder.Resolve(246381224), fileInfo.DirectoryName, fileInfo.Name, VssFileSpecificationBackupType.AllBackupRequired | VssFileSpecificationBackupType.AllSnapshotRequired);

        if (!Directory.Exists(StringDecoder.Resolve(246381288)))
            Directory.CreateDirectory(StringDecoder.Resolve(246381288));
        if (!File.Exists(StringDecoder.Resolve(246381306)))
            File.Create(StringDecoder.Resolve(246381306)).Dispose();
        if (!File.Exists(StringDecoder.Resolve(246381092)))
            File.Create(StringDecoder.Resolve(246381092)).Dispose();


        var directoryInfo = new DirectoryInfo(StringDecoder.Resolve(246381288));
        string pathName = directoryInfo.FullName;
        BackupMetadataReader.ResolvePath(ref pathName, null);
        directoryInfo = new DirectoryInfo(pathName);

        command.Metadata?.AddComponent(VssComponentType.FileGroup, StringDecoder.Resolve(246381126), StringDecoder.Resolve(246381136), StringDecoder.Resolve(246381174), false, true, true, true, VssComponentFlags.BackupRecovery);
        // The file group uses the resolved directory for both the path and the alternate-location
        // arguments, with recursion off. It requires only AllBackupRequired, unlike the database
        // and log files, which also require AllSnapshotRequired.
        command.Metadata?.AddFilesToFileGroup(StringDecoder.Resolve(246381126), StringDecoder.Resolve(246381136), directoryInfo.FullName, StringDecoder.Resolve(246381446), false, directoryInfo.FullName, VssFileSpecificationBackupType.AllBackupRequired );
        
        // All work here is synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }
}
