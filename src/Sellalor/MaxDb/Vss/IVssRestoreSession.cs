/*
 * State kept across one VSS restore: component mode and data volume metadata.
 */
namespace Sellalor.MaxDb.Vss
{
    public interface IVssRestoreSession
    {
        bool ComponentMode { get; set; }

        DataVolumesBackupMetaData DataVolumesMetadata { get; set; }

        bool DataVolumeBackup { get; set; }
    }
}
