/// <summary>
/// Holds the per-command state read by CommandHandler: a bypass flag and the connection options.
/// The copying constructor takes both from another CommandSession and keeps the defaults, false and
/// null, when given anything else, including null.
/// </summary>
internal sealed class CommandSession
{
    private bool bypassed;
    private ConnectionOptions options;

    public CommandSession()
    {
    }

    public CommandSession(object other)
    {
        CommandSession session = other as CommandSession;
        if (session == null)
            return;
        this.SetBypassed(session.IsBypassed());
        this.SetOptions(session.GetOptions());
    }

    public bool IsBypassed()
    {
        return this.bypassed;
    }

    public void SetBypassed(bool value)
    {
        this.bypassed = value;
    }

    internal ConnectionOptions GetOptions()
    {
        return this.options;
    }

    internal void SetOptions(ConnectionOptions value)
    {
        this.options = value;
    }
}
