/*
 * Turns an error reply, given as bytes or as text, into a DbmException. Both forms skip a
 * 4-character prefix and look for "code,name: message". For example, "-24988,ERR_X: bad value"
 * after the prefix gives code -24988, name "ERR_X" and message "bad value". Input shorter than 4
 * gives a fixed code and a "Data is too short" message instead of throwing.
 */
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
        int index;
        int nameStart;
        string text;
        int errorCode = 0;
        string errorName = string.Empty;
        string message = null;
        if (buffer.GetLength() < 4)
        {
            return new DbmException(64729, string.Empty, "Data is too short : " + buffer.GetLength() + ".");
        }
        text = buffer.ReadString(4, buffer.GetLength() - 4);
        index = text.IndexOf(',');
        // If the part before the comma is not a number, TryParse leaves errorCode at 0 and the
        // whole text becomes the message.
        if (index != -1 && int.TryParse(text.Substring(0, index), out errorCode))
        {
            nameStart = index + 1;
            index = text.IndexOf(':', nameStart);
            // With a valid code but no colon, the code is kept, the name stays empty and the
            // message falls back to the whole text.
            if (index != -1)
            {
                errorName = text.Substring(nameStart, index - nameStart);
                message = text.Substring(index + 1).Trim();
            }
        }
        if (message == null)
        {
            message = text;
        }
        return new DbmException(errorCode, errorName, message);
    }

    /// <summary>
    /// Applies the same rules as ParseError to a string, dropping its first 4 characters.
    /// </summary>
    internal static DbmException ParseErrorText(string text)
    {
        int index;
        if (text.Length < 4)
        {
            return new DbmException(64729, string.Empty, "Data is too short : " + text.Length + ".");
        }
        string body = text.Substring(4);
        int errorCode = 0;
        string errorName = string.Empty;
        string message = null;
        index = body.IndexOf(',');
        int nameStart;
        if (index != -1 && int.TryParse(body.Substring(0, index), out errorCode))
        {
            nameStart = index + 1;
            index = body.IndexOf(':', nameStart);
            if (index != -1)
            {
                errorName = body.Substring(nameStart, index - nameStart);
                message = body.Substring(index + 1).Trim();
            }
        }
        if (message == null)
        {
            message = body;
        }
        return new DbmException(errorCode, errorName, message);
    }
}
