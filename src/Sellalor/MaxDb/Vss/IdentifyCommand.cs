/*
 * Writer command tagged with WriterCommands.Identify through an attribute, carrying an
 * IVssCreateWriterMetadata object that stays null until set.
 */
using Sellalor.Vss;

namespace Sellalor.MaxDb.Vss
{
    [WriterCommandAttribute(WriterCommands.Identify)]
    public class IdentifyCommand : WriterCommand
    {
        private IVssCreateWriterMetadata metadata;

        public IdentifyCommand()
        {
        }

        public IVssCreateWriterMetadata Metadata
        {
            get { return metadata; }
            set { metadata = value; }
        }
    }
}
