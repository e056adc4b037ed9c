namespace Sellalor.MaxDb.Dbm.Jni
{
    /// <summary>
    /// A connection whose commands run on a session of the Java bridge; Session is set once the
    /// connection is open.
    /// </summary>
    public interface IJniConnection
    {
        IJniSession Session { get; }
    }
}
