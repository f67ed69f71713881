/*
 * Enumerates the three system kinds of user group: Generic, Admin and Anon.
 */
namespace UserManagement
{
    public enum UserGroupSystemType
    {
        Generic,
        Admin,
        Anon
    }
}
