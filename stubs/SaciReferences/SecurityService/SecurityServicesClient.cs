// Replaces the SACI platform's security service client (SaciReferences.SecurityService): a plain stand-in that authorizes
// every feature for a session held in the sessions file and refuses any other session.
using System;
using SaciReferences.SessionsServices;

namespace SaciReferences.SecurityService
{
    public class SecurityServicesClient
    {
        public void Authorize(string guidSession, Guid feature)
        {
            SessionsFile.Find(guidSession);
        }
    }
}
