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
            foreach (var line in mediaList.Split('\n')
                .Where(_ => _.Contains("LOG") || _.Contains("AUTOLOG")))
            {
                var idx = line.IndexOf('\t');
                if (idx == -1)
                {
                    log?.Error("Ignore malformed line: " + line);
                    continue;
                }

                var name = line.Substring(0, idx);
                log?.Debug("Log: " + name);
                var idx2 = line.IndexOf("PATH", idx, System.StringComparison.Ordinal);
                if (idx2 == -1)
                {
                    log?.Error("Ignore malformed line: " + line);
                    continue;
                }
                var path = line.Substring(idx, idx2 - idx).Trim(' ', '\t');
                if (!Path.IsPathRooted(path))
                {
                    path = Path.Combine(runDirectory, path);
                }

                log?.Debug($"Media: {name}, File: {path}");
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
