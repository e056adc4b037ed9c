/*
 * Plain holder of one restore session's state, with no logic of its own.
 */
namespace Sellalor.MaxDb.Vss
{
    public class VssRestoreSession : IVssRestoreSession
    {
    
        public bool ComponentMode { get; set; }

        public DataVolumesBackupMetaData DataVolumesMetadata { get; set; }

        public bool DataVolumeBackup { get; set; }
    }
}
