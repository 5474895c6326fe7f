// Stand-in for SharePoint's sign-in, which always has a signed-in user: signs in the user that the content
// file marks as current (its login, such as demo\ann) on each request. Registered in the site's web.config.
using System.Security.Principal;
using System.Web;

namespace Microsoft.SharePoint
{
    public class SignInModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += delegate
            {
                SPUser user = SPUser.Find(SPContent.Attr(SPContent.Root, "currentUser"));
                if (user != null) application.Context.User = new GenericPrincipal(new GenericIdentity(user.LoginName, "Stand-in"), new string[0]);
            };
        }

        public void Dispose() { }
    }
}
