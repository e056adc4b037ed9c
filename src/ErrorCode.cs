/// <summary>
/// DBM error codes the client raises itself. DBM_READ_ERROR goes with the error name the protocol
/// and command handlers raise as 40586.
/// </summary>
internal static class ErrorCode
{
    public const int DBM_READ_ERROR = 40586;
}
