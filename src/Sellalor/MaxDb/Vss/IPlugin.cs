/*
 * A plugin registers its services into the SimpleInjector container and is told whether sandbox
 * mode is on.
 */
using SimpleInjector;

namespace Sellalor.MaxDb.Vss
{
    public interface IPlugin
    {
        void Bootstrap(Container container, bool sandboxMode);
    }
}
