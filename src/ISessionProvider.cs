/*
 * Declares a provider that hands out an IProtocolSession through GetSession.
 */
using Sellalor.MaxDb.Dbm.Exceptions;

internal interface ISessionProvider
{
    IProtocolSession GetSession();
}
