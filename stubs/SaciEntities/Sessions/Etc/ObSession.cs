// Replaces the SACI platform's SaciEntities.Sessions.Etc contracts: the session object (ObSession) that the session service keeps for a signed-in user.
namespace SaciEntities.Sessions.Etc
{
    public class ObSession
    {
        public string Guid { get; set; }
        public string Company { get; set; }
        public string CompanyGuid { get; set; }
        public string CompanyPath { get; set; }
        public ControlTagSaci ControlTagSaci { get; set; }
    }

    public class ControlTagSaci
    {
        public string GuidDSL { get; set; }
        public string Rfc { get; set; }
        public string timeZone { get; set; }
    }

    public class TimeZone
    {
    }
}
