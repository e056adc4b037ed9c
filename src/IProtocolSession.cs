/// <summary>
/// A protocol session that can be checked for validity, supply a context object and be invalidated.
/// </summary>
internal interface IProtocolSession
{
    bool IsValid();

    object GetContext();

    void Invalidate();
}
