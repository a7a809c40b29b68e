using System;
using System.IO;

namespace StorageBaseEntities
{
    // The lock of a company's index folder: a write.lock file inside it.
    public class IndexLock
    {
        public const string FileName = "write.lock";

        public void Locked(string directory)
        {
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, FileName), DateTime.UtcNow.ToString("o"));
        }

        public void UnLocked(string directory)
        {
            File.Delete(Path.Combine(directory, FileName));
        }
    }
}
