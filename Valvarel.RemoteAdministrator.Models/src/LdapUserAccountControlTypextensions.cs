/*
 * Bitwise flag tests for LdapUserAccountControlType. HasAll needs every requested bit set; HasAny
 * needs at least one shared bit.
 */
namespace Valvarel.RemoteAdministrator.Models
{
    public static class LdapUserAccountControlTypextensions
    {
        public static bool HasAll(this LdapUserAccountControlType self, LdapUserAccountControlType userAccountType)
        {
            return (self & userAccountType) == userAccountType;
        }

        public static bool HasAny(this LdapUserAccountControlType self, LdapUserAccountControlType userAccountType)
        {
            return (self & userAccountType) != 0;
        }
    }
}
