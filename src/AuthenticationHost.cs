/*
 * Declares what an authentication host does: decides which DBM errors it handles, cleans up, and
 * exposes its handler.
 */
using Sellalor.MaxDb.Dbm.Authentication;
using Sellalor.MaxDb.Dbm.Exceptions;

internal interface AuthenticationHost
{
    bool CanHandle(DbmException exception);
    void Cleanup();
    IAuthenticationHandler AuthenticationHandler { get; }
}
