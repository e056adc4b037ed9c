namespace Sellalor.MaxDb.Dbm.Jni
{
    /// <summary>
    /// Command context of a JNI connection: the connection whose session runs the command.
    /// </summary>
    internal class JniConnectionContext
    {
        public IJniConnection Connection { get; set; }
    }
}
