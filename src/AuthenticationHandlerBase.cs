using System;
using System.Threading.Tasks;
using Sellalor.MaxDb.Dbm;
using Sellalor.MaxDb.Dbm.Authentication;
using Sellalor.MaxDb.Dbm.Exceptions;

internal abstract class AuthenticationHandlerBase : IAuthenticationHandler
{
	public abstract Task HandleAuthenticationAsync(AuthenticationCommand command, object context, IAsyncCommandWithContextHandler<DbmCommand> responseHandler);

	/// <summary>
	/// Returns false if any UTF-16 code unit is above 65533 (that is, 0xFFFE or 0xFFFF). Returns
	/// true for an empty string.
	/// </summary>
	internal static bool HasNoReplacementCharacter(string s)
	{
		var sLength = s.Length;

		for (var index = 0; index < sLength; index++)
		{
			if (s[index] > 65533)
			{
				return false;
			}
		}

		return true;
	}

	protected static (string, string) SplitUserAndUpperPassword(string logonData)
	{
		// Only the first comma splits the string, so the password may itself hold further
		// commas.
		var commaIndex = logonData.IndexOf(',');
		// A string with no comma has no password part and is rejected as a read error.
		if (-1 == commaIndex)
		{
			throw new DbmException(ErrorCode.DBM_READ_ERROR, Resources.GetString(-1216002328), Resources.GetString(-1216002427));
		}

		var userName = logonData.Substring(0, commaIndex);

		// Normalize the password to upper case.
		var upperPassword = logonData.Substring(commaIndex + 1).ToUpperInvariant();

		return (userName, upperPassword);
	}
}
