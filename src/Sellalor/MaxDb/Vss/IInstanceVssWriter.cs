/*
 * A VSS writer bound to one instance by Initialize; it also handles unmanaged restore, where the
 * metadata path defaults to null.
 */
using Sellalor.Vss;

namespace Sellalor.MaxDb.Vss
{
    /// <summary>
    /// Instance writer
    /// </summary>
    public interface IInstanceVssWriter : IVssWriter
    {
        void Initialize(string instanceName);

        void OnUnmanagedRestore(string metadataPath = null);
    }
}
