// Stand-in for Sellalor.Vss, the Windows shadow-copy (VSS) writer API that the writer service (the host)
// hands to the plug-in. Not the real thing: only the interfaces and enum members the plug-in calls.
using System;
using System.Collections.Generic;

namespace Sellalor.Vss
{
    public enum VssBackupType
    {
        Full,
        Copy,
    }

    public enum VssComponentType
    {
        Database,
        FileGroup,
    }

    [Flags]
    public enum VssComponentFlags
    {
        None = 0,
        BackupRecovery = 1,
    }

    public enum VssRestoreMethod
    {
        RestoreIfCanReplace,
    }

    public enum VssWriterRestore
    {
        Always,
    }

    [Flags]
    public enum VssFileSpecificationBackupType
    {
        None = 0,
        AllBackupRequired = 1,
        AllSnapshotRequired = 2,
    }

    /// <summary>The writer as the shadow-copy service sees it during a backup or restore.</summary>
    public interface IVssWriter
    {
        bool AreComponentsSelected();
        VssBackupType GetBackupType();
    }

    /// <summary>The writer metadata filled while the writer identifies itself.</summary>
    public interface IVssCreateWriterMetadata
    {
        void AddComponent(VssComponentType componentType, string logicalPath, string componentName, string caption,
            bool restoreMetadata, bool notifyOnBackupComplete, bool selectable, bool selectableForRestore, VssComponentFlags componentFlags);

        void SetRestoreMethod(VssRestoreMethod method, string service, VssWriterRestore writerRestore, bool rebootRequired);

        void AddDatabaseFiles(string logicalPath, string databaseName, string path, string filespec, VssFileSpecificationBackupType backupTypeMask);

        void AddDatabaseLogFiles(string logicalPath, string databaseName, string path, string filespec, VssFileSpecificationBackupType backupTypeMask);

        void AddFilesToFileGroup(string logicalPath, string groupName, string path, string filespec, bool recursive,
            string alternateLocation, VssFileSpecificationBackupType backupTypeMask);
    }

    /// <summary>A component the requester selected for backup or restore.</summary>
    public interface IVssComponent
    {
        string ComponentName { get; }
        string LogicalPath { get; }
        IEnumerable<string> BackupOptions { get; }
        bool BackupSucceeded { get; }
        string BackupMetadata { get; }
    }

    /// <summary>The components of the writer in the current backup or restore.</summary>
    public interface IVssWriterComponents
    {
        IList<IVssComponent> Components { get; }
    }
}
