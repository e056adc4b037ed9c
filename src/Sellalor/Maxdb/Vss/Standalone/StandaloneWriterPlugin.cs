/*
 * Wires the plugin's services into the dependency container. Sandbox mode swaps in the in-memory
 * session manager, and both VSS session managers are registered as singletons. Every async command
 * handler implementation in this assembly is registered, and in sandbox mode those handlers are
 * also wrapped in an identifying decorator.
 */
using System.Reflection;
using Sellalor.Maxdb.Vss.Standalone.Sandbox;
using Sellalor.MaxDb.Vss;
using SimpleInjector;

namespace Sellalor.Maxdb.Vss.Standalone
{
  public class StandaloneWriterPlugin : IPlugin
  {
    public void Bootstrap(Container container, bool sandboxMode)
    {
      if (sandboxMode)
        container.RegisterSingleton<IDbmSessionManager, SandboxDbmSessionManager>();
      else
        container.RegisterSingleton<IDbmSessionManager, DbAdminSessionFactory>();
      container.RegisterSingleton<IVssBackupSessionManager, VssBackupSessionManager>();
      container.RegisterSingleton<IVssRestoreSessionManager, VssRestoreSessionManager>();
      container.Register(typeof (IAsyncCommandHandler<>), new Assembly[]
      {
        Assembly.GetAssembly(typeof (StandaloneWriterPlugin))
      });
      if (sandboxMode)
        container.RegisterDecorator(typeof (IAsyncCommandHandler<>), typeof (IdentifyCommandHandler));
    }
  }
}
