namespace Sellalor.MaxDb.Dbm.Jni
{
    /// <summary>
    /// The process's Java bridge: Setup starts the Java side once, with the client library on its
    /// class path, and its session factory serves every JNI connection.
    /// </summary>
    public static class JavaDbmBridge
    {
        private static readonly object SetupLock = new object();

        public static IJniSessionFactory SessionFactory { get; private set; }

        public static void Setup(JavaBridgeSetupByConfiguration setup)
        {
            lock (SetupLock)
            {
                if (SessionFactory == null)
                {
                    SessionFactory = new JavaVirtualMachine(setup.JavaHome, setup.DbClientPath);
                }
            }
        }
    }
}
