/*
 * Session command carrying an IVssWriterComponents reference, null until assigned, next to the
 * inherited session id.
 */
using Sellalor.Vss;

namespace Sellalor.MaxDb.Vss
{
    public class PreRestoreCommand : SessionCommand
    {
        private IVssWriterComponents writerComponents;

        public PreRestoreCommand()
        {
        }

        public IVssWriterComponents WriterComponents
        {
            get { return writerComponents; }
            set { writerComponents = value; }
        }
    }
}
