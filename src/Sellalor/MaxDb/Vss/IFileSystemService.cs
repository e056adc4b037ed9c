/*
 * File and path operations the writer uses: finding a database's data path, checking, writing,
 * deleting, listing and moving files, reading a certificate file, and telling whether a path is
 * local.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Sellalor.MaxDb.Vss
{
    public interface IFileSystemService
    {
        string GetDataPath(string databaseName);
        bool FileExists(string filePath);
        void WriteAllBytes(string filePath, byte[] data);
        void FileDelete(string filePath);
        X509Certificate ReadCertifcateFile(string filePath);
        IEnumerable<string> GetFiles(string path, string pattern);
        bool IsLocalPath(string path);
        void MoveFile(string path, string newPath);
    }
}
