/*
 * Lists the LDAP and Active Directory attribute names read for users and groups as string
 * constants. LDAP attribute names are matched without regard to case, which is why their mixed
 * casing here still works against the directory.
 */
namespace Renvevio.DomainModels
{
    public class LdapActiveDirectoryType
    {
        public const string ObjectGuid = "objectGUID";
        public const string Name = "name";
        public const string LoginName = "samaccountName";
        public const string DisplayName = "displayname";
        public const string Mail = "mail";
        public const string Mobile = "mobile";
        public const string TelephoneNumber = "telephoneNumber";
        /// <summary>
        /// A separate constant from ObjectGuid with a different value; the two are not
        /// interchangeable.
        /// </summary>
        public const string Guid = "GUID";
        public const string ObjectClass = "objectClass";
        public const string UserAccountControl = "useraccountcontrol";
    }
}
