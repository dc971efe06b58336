/*
 * Restricts Web API actions to principals holding at least one listed role. The constructor joins
 * the role values into the comma-separated Roles string, and FillRolesPermit splits it into
 * trimmed names cached in _rolesPermit. IsAuthorized denies access when there is no principal or
 * no cached list.
 */
using Alnotor.Security;

using System;

using System.Security.Principal;
using System.Web.Http;
using System.Web.Http.Controllers;

namespace Alnotor.MobileSMARTS.API.Secutity
{
    public class AuthorizationPermitAttribute : AuthorizeAttribute
	{
        private String[] _rolesPermit;

        public AuthorizationPermitAttribute(params RoleUserGroup[] roleNames)
		{
			string roleList = string.Empty;
			foreach (var roleName in roleNames)
			{
				// The values (A, B) give "A,B,", so the split list ends with an empty entry.
				roleList += roleName + ",";
			}
			Roles = roleList;
            FillRolesPermit();
        }

		protected override bool IsAuthorized(HttpActionContext actionContext)
		{
			IPrincipal principal = actionContext.RequestContext.Principal;
			if (principal == null)
			{
				return false;
			}

            // The cache is rebuilt only while it is null and Roles holds non-whitespace text.
            if (_rolesPermit == null && !string.IsNullOrEmpty(Roles) && !string.IsNullOrWhiteSpace(Roles))
            {
                FillRolesPermit();
            }

            if (_rolesPermit == null )
            {
				return false;
			}
			foreach (string role in _rolesPermit)
			{
				// The first role the principal holds grants access, and with no match the method
				// returns false.
				if (principal.IsInRole(role))
				{
					return true;
				}
			}

            return false;
		}

        private void FillRolesPermit()
        {
            var roles = Roles.Split(',');
            _rolesPermit = new string[roles.Length];
            for (int i = 0; i < _rolesPermit.Length; i++)
            {
                _rolesPermit[i] = roles[i].Trim();
            }
        }
    }
}
