using Sellalor.MaxDb.Dbm.Exceptions;

/// <summary>
/// Implementations answer a DbmException with a boolean result.
/// </summary>
internal interface AuthenticationHost
{
    bool HandleException(DbmException exception);
}
