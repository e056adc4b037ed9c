/*
 * Session command carrying an IVssWriterComponents reference, null until assigned, next to the
 * inherited session id.
 */
using Sellalor.Vss;

namespace Sellalor.MaxDb.Vss
{
    public class SessionMetadataCommand : SessionCommand
    {
        private IVssWriterComponents writerComponents;

        public SessionMetadataCommand()
        {
        }

        public IVssWriterComponents WriterComponents
        {
            get { return writerComponents; }
            set { writerComponents = value; }
        }
    }
}
