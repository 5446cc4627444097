using System;
using System.Threading.Tasks;
using Novell.Directory.Ldap;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using weltaRel.ExceptionHandler;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public static partial class LdapHelper
    {
        /// <summary>
        /// Connects to the LDAP server (its port, else 3269 with SSL and 389 without) and binds with
        /// its user and clear password. Result tells whether both worked; Message holds the error.
        /// </summary>
        public static Task<HelperResponse> CheckLdapConnection(ValvarelServerDto server, string culture)
        {
            try
            {
                using var connection = new LdapConnection { SecureSocketLayer = server.UseSsl };
                connection.Connect(server.Host, server.Port ?? (server.UseSsl ? 3269 : 389));
                connection.Bind(LdapConnection.LdapV3, server.UserName, server.Password);
                return Task.FromResult(new HelperResponse(true, string.Empty));
            }
            catch (Exception e)
            {
                return Task.FromResult(new HelperResponse(false, ExceptionHandler.GetExceptionMessage(e, culture.GetLanguageEnum())));
            }
        }
    }
}
