/*
 * Hashes passwords and verifies them against a stored hash. One overload also takes a provided
 * name.
 */
namespace Renvevio.Interfaces
{
    public interface IPasswordHasher
    {
        string HashPassword(string password);
        bool VerifyHashedPassword(string hashedPassword, string providedName,string providedPassword);
        bool VerifyHashedPassword(string hashedPassword, string providedPassword);
    }
}
