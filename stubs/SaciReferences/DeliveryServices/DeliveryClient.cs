// Replaces the SACI platform's delivery service client (SaciReferences.DeliveryServices): delivers files into a folder per session
// under AppSettings "DeliveryPath" (the temp folder's "delivery" when unset) and answers the delivered file's path.
using System;
using System.Configuration;
using System.IO;

namespace SaciReferences.DeliveryServices
{
    public class DeliveryClient
    {
        public string ExportDocuments(string guidSession, string[] guidDocuments)
        {
            string fileName = Path.Combine(SessionFolder(guidSession, ""), Guid.NewGuid() + ".txt");
            File.WriteAllLines(fileName, guidDocuments);
            return fileName;
        }

        public string SetFileExplorer(string guidSession, string folder, string fileName)
        {
            string destination = Path.Combine(SessionFolder(guidSession, folder), Path.GetFileName(fileName));
            File.Copy(fileName, destination, true);
            return destination;
        }

        private static string SessionFolder(string guidSession, string folder)
        {
            string root = ConfigurationManager.AppSettings["DeliveryPath"];
            if (string.IsNullOrEmpty(root))
            {
                root = Path.Combine(Path.GetTempPath(), "delivery");
            }
            string path = Path.Combine(AppContext.BaseDirectory, root, guidSession, folder);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
