using Sellalor.MaxDb.Dbm.Exceptions;

internal static class ErrorFactory
{
    /// <summary>
    /// The exception for the error code of a reply header, with the catalog's message and code.
    /// </summary>
    internal static RteException FromErrorCode(int errorCode)
    {
        return new RteException(ErrorCatalog.GetMessage(errorCode), ErrorCatalog.GetCode(errorCode), errorCode);
    }
}
