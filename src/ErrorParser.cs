using System;

using Sellalor.MaxDb.Dbm.Exceptions;

internal static class ErrorParser
{
    /// <summary>
    /// Parses a reply of the form "code,name: message" that starts 4 bytes in; a reply without a
    /// comma, or without a number before it, gives code 0 and the whole text.
    /// </summary>
    internal static DbmException ParseError(ByteBuffer buffer)
    {
        int num;
        int num2;
        string text;
        int num4 = 0;
        string errorName = string.Empty;
        string text2 = null;
        // Replies shorter than 4 bytes are reported as error 64729 instead of being parsed.
        if (buffer.GetLength() < 4)
        {
            return new DbmException(64729, string.Empty, "Data is too short : " + buffer.GetLength() + ".");
        }
        text = buffer.ReadString(4, buffer.GetLength() - 4);
        num = text.IndexOf(',');
        if (num != -1 && int.TryParse(text.Substring(0, num), out num4))
        {
            num2 = num + 1;
            num = text.IndexOf(':', num2);
            if (num != -1)
            {
                errorName = text.Substring(num2, num - num2);
                text2 = text.Substring(num + 1).Trim();
            }
        }
        if (text2 == null)
        {
            text2 = text;
        }
        return new DbmException(num4, errorName, text2);
    }

    /// <summary>
    /// Same parsing as ParseError, applied to a string whose first 4 characters are skipped.
    /// </summary>
    internal static DbmException ParseErrorText(string text)
    {
        int num;
        if (text.Length < 4)
        {
            return new DbmException(64729, string.Empty, "Data is too short : " + text.Length + ".");
        }
        string text2 = text.Substring(4);
        int num4 = 0;
        string errorName = string.Empty;
        string text3 = null;
        num = text2.IndexOf(',');
        int num2;
        if (num != -1 && int.TryParse(text2.Substring(0, num), out num4))
        {
            num2 = num + 1;
            num = text2.IndexOf(':', num2);
            if (num != -1)
            {
                errorName = text2.Substring(num2, num - num2);
                text3 = text2.Substring(num + 1).Trim();
            }
        }
        if (text3 == null)
        {
            text3 = text2;
        }
        return new DbmException(num4, errorName, text3);
    }
}
