/*
 * Base for writer commands; the Writer reference is left out of JSON serialization.
 */
using Newtonsoft.Json;

namespace Sellalor.MaxDb.Vss
{
    public abstract class WriterCommand
    {

        [JsonIgnore]
        public IInstanceVssWriter Writer { get; set; }

    }
}
