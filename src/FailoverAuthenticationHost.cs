/*
 * Holds the authentication handler in use and swaps it when a DBM error shows what the server
 * accepts. Error 40559 selects a pass-through handler, 40590 a plain-logon handler, and any other
 * error is rethrown. Cleanup restores the handler given to the constructor.
 */
using Sellalor.MaxDb.Dbm.Authentication;
using Sellalor.MaxDb.Dbm.Exceptions;

internal sealed class FailoverAuthenticationHost : AuthenticationHost
{
    public FailoverAuthenticationHost(IAuthenticationHandler authenticationHandler)
    {
        this.authenticationHandler = defaultAuthenticationHandler = authenticationHandler;
    }

    private IAuthenticationHandler authenticationHandler;
    private readonly IAuthenticationHandler defaultAuthenticationHandler;

    public IAuthenticationHandler AuthenticationHandler
    {
        get { return authenticationHandler; }
    }

    private void SetAuthenticationHandler(IAuthenticationHandler authenticationHandler)
    {
        this.authenticationHandler = authenticationHandler;
    }

    public bool CanHandle(DbmException exception)
    {
        // A null exception counts as handled and leaves the current handler in place.
        if (exception == null) return true;

        switch (exception.ErrorCode)
        {
            case 40559:
                SetAuthenticationHandler(new PassThroughAuthenticationHandler());
                break;
            case 40590:
                SetAuthenticationHandler(new PlainLogonAuthenticationHandler());
                break;
            default:
                throw exception;
        }

        return true;
    }

    public void Cleanup()
    {
        SetAuthenticationHandler(defaultAuthenticationHandler);
    }
}
