using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Configuration;
using Alnotor.MobileSMARTS.API.V1;
using Alnotor.Security;
using Alnotor.Warehouse;

namespace Alnotor.MobileSMARTS.API.App
{
    /// <summary>
    /// Веб-приложение API (Global.asax): при старте открывает базу, указанную в Web.config (appSettings
    /// "databaseFolder"), и включает API; пользователь запроса - по HTTP Basic из пользователей базы, его роли -
    /// группа пользователя и роли групп, в которые он входит.
    /// </summary>
    public class WebApiApplication : HttpApplication
    {
        protected void Application_Start()
        {
            string folder = WebConfigurationManager.AppSettings["databaseFolder"];
            Log.Initialize(Path.Combine(folder, "Logs", "api.log"));
            StorageManager.Open(folder);
            WebApiConfig.InitApi();
        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {
            string header = Request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return;
            string[] credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(new[] { ':' }, 2);
            User user = Authorization.Current.Users.FirstOrDefault(u => u.Name == credentials[0] || u.Id == credentials[0]);
            if (user == null || credentials.Length < 2 || !user.CheckPassword(credentials[1]))
                return;
            string[] roles = Authorization.Current.Groups.Where(g => g.Users.Any(u => u.Id == user.Id)).Select(g => g.Role.ToString())
                .Concat(new[] { user.Group.ToString() }).Distinct().ToArray();
            Context.User = new GenericPrincipal(new GenericIdentity(user.Name ?? user.Id, "Basic"), roles);
        }
    }
}
