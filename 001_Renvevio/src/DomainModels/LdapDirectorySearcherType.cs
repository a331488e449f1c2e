/*
 * Holds the two objectClass values used to search for organizational units and users.
 */
namespace Renvevio.DomainModels
{
    public class LdapDirectorySearcherType
    {
        public const string OrganizationalUnit = "organizationalUnit";
        public const string User = "user";
    }
}
