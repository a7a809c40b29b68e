// Replaces the SACI platform's session service client (SaciReferences.SessionsServices): sessions are read from the JSON file
// that AppSettings "SessionsFile" names, an array of { "guid": session guid, "ObSession": { ... } }.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SaciEntities.Sessions;

namespace SaciReferences.SessionsServices
{
    public interface ISessionServices
    {
        Session GetSession(Session session);
        string GetValueObSession(Session session, string key);
    }

    public class SessionServicesClient : ISessionServices
    {
        public Session GetSession(Session session)
        {
            return new Session { guid = (string)SessionsFile.Find(session.guid)["guid"] };
        }

        public string GetValueObSession(Session session, string key)
        {
            JToken value = SessionsFile.Find(session.guid)[key];
            if (value == null)
            {
                throw new Exception("The session " + session.guid + " has no value " + key);
            }
            return value.ToString(Formatting.None);
        }
    }

    internal static class SessionsFile
    {
        public static JObject Find(string guidSession)
        {
            string path = Path.Combine(AppContext.BaseDirectory, ConfigurationManager.AppSettings["SessionsFile"]);
            JObject session = JArray.Parse(File.ReadAllText(path)).OfType<JObject>()
                .FirstOrDefault(s => string.Equals((string)s["guid"], guidSession, StringComparison.OrdinalIgnoreCase));
            if (session == null)
            {
                throw new Exception("The session " + guidSession + " does not exist");
            }
            return session;
        }
    }
}
