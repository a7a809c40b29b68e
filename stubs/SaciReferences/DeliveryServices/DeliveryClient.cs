// Replaces the SACI platform's delivery service client (SaciReferences.DeliveryServices): delivers files into a folder per session
// under AppSettings "DeliveryPath" and answers the delivered file's path.
using System;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace SaciReferences.DeliveryServices
{
    public class DeliveryClient
    {
        // Delivers the documents' XML as one .zip (an entry <guid>.xml each), read from the storage service
        // (the provider SQLStorage.Storage, as the platform's delivery service asks the digital storage for them).
        public string ExportDocuments(string guidSession, string[] guidDocuments)
        {
            string fileName = Path.Combine(SessionFolder(guidSession, ""), Guid.NewGuid() + ".zip");
            object storage = Activator.CreateInstance(Type.GetType("SQLStorage.Storage, SQLStorage", true));
            MethodInfo getXml = storage.GetType().GetMethod("GetXMLDocument", new[] { typeof(string), typeof(string) });
            using (ZipArchive zip = ZipFile.Open(fileName, ZipArchiveMode.Create))
            {
                foreach (string guid in guidDocuments)
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(guid + ".xml").Open()))
                    {
                        writer.Write((string)getXml.Invoke(storage, new object[] { guidSession, guid }));
                    }
                }
            }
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
            string path = Path.Combine(AppContext.BaseDirectory, ConfigurationManager.AppSettings["DeliveryPath"], guidSession, folder);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
