/// <summary>
/// Maps an index to a symbolic error name and a numeric code through two parallel 15-entry arrays
/// that share the same index. GetMessage returns the name, or "RC=" followed by the index when the
/// index falls outside the table. GetCode returns the matching code, or 64828 when the index falls
/// outside the table. For example, index 3 yields "SQLE_COMM" and 700, while index 20 yields
/// "RC=20" and 64828.
/// </summary>
internal sealed class ErrorCatalog
{
    public ErrorCatalog()
    {
    }

    public static readonly string[] Messages = [
        "SQLOK",
        "SQLE_FOREIGN_KEY_VIOLATED",
        "RTEERR_INTERNAL_ERROR",
        "SQLE_COMM",
        "SQLE_FUNCTION_UNKNOWN",
        "SQLE_PACKET_OUT_OF_SYNCH",
        "SQLE_PROCEDURE_ERROR",
        "SQLE_NO_RESULT_SET",
        "SQLE_TOO_MANY_RESULT_SETSPROCERR",
        "SQLE_TOO_MANY_RESULT_SETS",
        "SQLE_UNREPEATABLE_NUMLOCKS",
        "SQLE_UNREPEATABLE_TIMELOCKS",
        "SQLE_UNREPEATABLE_NUML_TIML",
        "SQLE_UNREPEATABLE_UPDATE_LOCK",
        "SQLE_CURSOR_ISNT_SELECT"
    ];

    public static readonly int[] ErrorCodes = [
        64828,
        64729,
        55729,
        700,
        800,
        64723,
        64828,
        64828,
        64828,
        64828,
        64729,
        64828,
        64828,
        64827,
        64827
    ];

    public static string GetMessage(int code)
    {
        if (code >= 0 && code < Messages.Length)
        {
            return Messages[code];
        }
        return string.Format("RC={0}", code);
    }

    public static int GetCode(int code)
    {
        int localizeCode;
        if (code >= 0 && code < ErrorCodes.Length)
        {
            localizeCode = ErrorCodes[code];
        }
        else
        {
            localizeCode = 64828;
        }
        return localizeCode;
    }
}
