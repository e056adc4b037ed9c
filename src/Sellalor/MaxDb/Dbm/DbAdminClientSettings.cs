/*
 * Holds connection and reply settings for a DBM client, with defaults for port, timeout, service
 * type and a 262144-byte (256 KiB) reply length. SetReplyLength turns text such as "64 kb" into a
 * byte count, using StringToNumberAndUnit to split the number from its unit.
 */
using System;
using System.Text.RegularExpressions;
using Sellalor.MaxDb.Dbm.Compression;

namespace Sellalor.MaxDb.Dbm
{
    public class DbAdminClientSettings
    {
        public string Hostname { get; set; } = "";
        public const int DefaultPort = 7210;
        public const int DefaultTimeout = 0;
        public string DbRoot { get; set; } = "";
        public string DbName { get; set; } = "";
        public int ServicePort { get; set; } = DefaultPort;
        public int Timeout { get; set; } = DefaultTimeout;
        public ServiceType ServiceType { get; set; } = ServiceType.Default;
        public int ReplyLength { get; set; } = 262144;
        public DbAdminCompression ReplyCompression { get; set; }

        public void SetReplyLength(string replyLength)
        {
            (int repLen, var unit) = StringToNumberAndUnit(replyLength);

            this.ReplyLength = repLen;

            switch (unit)
            {
                case "kb":
                    this.ReplyLength *= 1024;
                    break;
                case "mb":
                    this.ReplyLength *= 1024 * 1024;
                    break;
                // A missing or unknown unit counts as kilobytes, so "8" gives 8192 bytes, while
                // "2mb" gives 2097152.
                default:
                    this.ReplyLength *= 1024;
                    break;
            }
        }

        private static (int number, string unit) StringToNumberAndUnit(string content)
        {
            var pattern = new Regex("(?<Numeric>[0-9]*)\\s*(?<Alpha>[a-zA-Z]*)");

            // Every part of the pattern can match nothing, so the match always succeeds at the
            // first character. Input that does not start with a digit, even one with a leading
            // space, therefore leaves Numeric empty, and Convert.ToInt32 throws FormatException.
            var match = pattern.Match(content);

            var number = Convert.ToInt32(match.Groups["Numeric"].Value);

            var unit = match.Groups["Alpha"].Value.Trim().ToLowerInvariant();

            return (number, unit);
        }

    }
}
