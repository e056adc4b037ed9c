/*
 * Declares a single Reset operation for objects whose state can be returned to its starting point.
 */
using Sellalor.MaxDb.Dbm.Exceptions;

internal interface IResettable
{
    void Reset();
}
