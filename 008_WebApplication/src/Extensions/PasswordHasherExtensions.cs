using Microsoft.AspNetCore.Identity;
using Renvevio.Interfaces;

namespace WebApplication.Extensions
{
    public static class PasswordHasherExtensions
    {
        /// <summary>
        /// Checks a password against a stored hash; with the login name, hashes salted with the name are checked too.
        /// </summary>
        public static PasswordVerificationResult Verify(this IPasswordHasher hasher, string password, string hashedPassword, string name = null)
        {
            var matched = name == null
                ? hasher.VerifyHashedPassword(hashedPassword, password)
                : hasher.VerifyHashedPassword(hashedPassword, name, password);
            return matched ? PasswordVerificationResult.Success : PasswordVerificationResult.Failed;
        }
    }
}
