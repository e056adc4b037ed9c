/*
 * Writer command, not bound to a session, that carries a single metadata path string, null until
 * set.
 */
using Sellalor.Vss;

namespace Sellalor.MaxDb.Vss
{
    public class UnmanagedRestoreCommand : WriterCommand
    {
        private string metadataPath;

        public UnmanagedRestoreCommand()
        {
        }

        public string MetadataPath
        {
            get { return metadataPath; }
            set { metadataPath = value; }
        }
    }
}
