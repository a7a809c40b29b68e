// Replaces the SACI platform's SaciEntities.Sessions.Session: the key of a session in the session service.
namespace SaciEntities.Sessions
{
    public class Session
    {
        public string guid { get; set; }
    }
}
