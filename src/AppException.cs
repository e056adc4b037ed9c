/// <summary>
/// Exception type for application errors, created with or without a message.
/// </summary>
[global::System.Runtime.InteropServices.Guid("ebc25cf6-9120-4283-b972-0e5520d0000E")]
internal sealed class AppException : global::System.Exception
{
    public AppException()
    {
    }

    public AppException(string? message)
        : base(message)
    {
    }
}
