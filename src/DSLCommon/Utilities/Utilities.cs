/*
 * Small helpers: GUID parsing that raises a coded ExceptionDSL, JSON session deserialization, a
 * reflection-based converter from a list to a DataTable, and a JSON file reader.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using SaciEntities.Sessions.Etc;

namespace DSLCommon.Utilities
{
    public static class GuidHandler
    {
        public static Guid GetGuid(string guid)
        {
            Guid result;
            if (!Guid.TryParse(guid, out result))
            {
                // Any unparsable text, null included, raises code 12101 with the catalog message
                // followed by the rejected value.
                throw new ExceptionDSL(DSLErrorHandler.DSLErrorConvert("12101").SaciMessage + ": " + guid, "12101", new Exception("12101"));
            }
            return result;
        }
    }

    public class SessionHandler
    {
        public ObSession GetSession(string obSession)
        {
            return JsonConvert.DeserializeObject<ObSession>(obSession);
        }
    }

    public class Convert
    {
        public DataTable ConvertToDataTable<T>(IList<T> items)
        {
            var table = new DataTable(typeof(T).Name);
            PropertyInfo[] properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo property in properties)
            {
                // One column per public instance property, and nullable types use their underlying
                // type because DataTable columns cannot be Nullable<T>.
                table.Columns.Add(property.Name, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
            }
            foreach (T item in items)
            {
                DataRow row = table.NewRow();
                foreach (PropertyInfo property in properties)
                {
                    // Null property values are stored as DBNull.
                    row[property.Name] = property.GetValue(item) ?? DBNull.Value;
                }
                table.Rows.Add(row);
            }
            return table;
        }
    }

    public class FileUtils
    {
        private readonly string _path;

        public FileUtils(string directory, string fileName)
        {
            _path = Path.Combine(directory, fileName);
        }

        public T ReadBinaryFile<T>()
        {
            // Reads the whole file as text and parses it as JSON into T.
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(_path));
        }
    }
}
