/*
 * Exception for DBM errors: errorCode becomes the base ErrorCode and errorId is kept in ErrorId,
 * which the parameterless constructor leaves null.
 */
namespace Sellalor.MaxDb.Dbm.Exceptions
{
    using System;

    [Serializable]
    public class DbmException : System.Data.Common.DbException
    {
        public DbmException(int errorCode, string errorId, string msg)
            : base(msg, errorCode)
        {
            this.ErrorId = errorId;
        }

        public DbmException()
        {
        }

        public string ErrorId { get; }
    }
}
