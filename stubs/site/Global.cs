// Stand-in for the CMS host: the demo site's application, which loads the demo data at start,
// gives signed-in users their roles and answers 403 to an access-denied exception.
using System;
using System.Web;
using EPiServer.Core;
using EPiServer.Security;
using EPiServer.Web;

namespace DemoSite
{
    public class Global : HttpApplication
    {
        public Global()
        {
            PostAuthenticateRequest += (sender, e) =>
            {
                if (Request.IsAuthenticated)
                {
                    PrincipalInfo.CurrentPrincipal = PrincipalInfo.CreatePrincipal(User.Identity.Name);
                }
            };
        }

        protected void Application_Start()
        {
            SiteDefinition.Current.SiteUrl = new Uri(Environment.GetEnvironmentVariable("SITE_URL") ?? "http://localhost:8080/");
            DemoData.Load();
        }

        protected void Application_Error()
        {
            if (Server.GetLastError().GetBaseException() is AccessDeniedException)
            {
                Server.ClearError();
                Response.Clear();
                Response.StatusCode = 403;
                Response.Write("Access denied");
            }
        }
    }
}
