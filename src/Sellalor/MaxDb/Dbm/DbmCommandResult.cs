/*
 * Holds a command's text, binary or exception outcome; converting it implicitly to string yields
 * only Text, which may be null.
 */
using System;

namespace Sellalor.MaxDb.Dbm
{
    public class DbmCommandResult
    {
        public string? Text { get; set; }
        public byte[]? Binary { get; set; }
        public Exception? Exception { get; set; }

        public static implicit operator string(DbmCommandResult result)
        {
            return result.Text;
        }
    }
}
