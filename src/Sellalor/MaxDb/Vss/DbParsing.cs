/*
 * Turns a tab-separated media listing, one entry per line, into a lazy sequence of FileLogInfo
 * records for the log lines it finds. Relative paths are resolved against a run directory, and
 * lines it cannot split are logged and skipped.
 */
using System.Linq;
using Common.Logging;
using System.Collections.Generic;
using System.IO;

namespace Sellalor.MaxDb.Vss
{
    public class FileLogInfo
    {
        public string Media { get; set; }
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public bool Autolog { get; set; }
    }


    public static class DbParsing
    {
        public static IEnumerable<FileLogInfo> ParseMediaList(string mediaList, string runDirectory, ILog log = null)
        {
            // This is a substring test, so any line containing LOG anywhere qualifies. Parsing and
            // logging run only as the caller enumerates the result.
            foreach (var line in mediaList.Split('\n')
                .Where(_ => _.Contains("LOG") || _.Contains("AUTOLOG")))
            {
                var tabIndex = line.IndexOf('\t');
                if (tabIndex == -1)
                {
                    log?.Error("Ignore malformed line: " + line);
                    continue;
                }

                var name = line.Substring(0, tabIndex);
                log?.Debug("Log: " + name);
                var pathIndex = line.IndexOf("PATH", tabIndex, System.StringComparison.Ordinal);
                if (pathIndex == -1)
                {
                    log?.Error("Ignore malformed line: " + line);
                    continue;
                }
                // The path is the text between the first tab and the first PATH after it, trimmed
                // of spaces and tabs; e.g. "LOG_001\tlog.001\tPATH" gives name LOG_001 and path
                // log.001, which is then joined to runDirectory.
                var path = line.Substring(tabIndex, pathIndex - tabIndex).Trim(' ', '\t');
                if (!Path.IsPathRooted(path))
                {
                    path = Path.Combine(runDirectory, path);
                }

                log?.Debug($"Media: {name}, File: {path}");
                // Autolog is true whenever AUTOLOG appears anywhere in the line, and the resolved
                // path is split back into directory and file name.
                yield return new FileLogInfo
                {
                    Media = name,
                    Autolog = line.Contains("AUTOLOG"),
                    FilePath = Path.GetDirectoryName(path),
                    FileName = Path.GetFileName(path)
                };
            }
        }
    }
}
