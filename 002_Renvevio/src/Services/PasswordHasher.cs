/*
 * Hashes passwords with PBKDF2 over HMAC-SHA256 using a fresh random 16-byte salt, and keeps the
 * iteration count, salt and 32-byte subkey together in one '$'-separated string. Verification
 * parses those values back out of the stored string, derives again with the provided password, and
 * compares the results with FixedTimeEquals. The three-argument verify also accepts the older hex
 * SHA-256 form, which it recognizes because the prefix is absent.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Renvevio.Interfaces;

namespace Renvevio.Services
{
    /// <summary>
    /// Salted PBKDF2 (HMAC-SHA256) password hashes, written as
    /// "$pbkdf2-sha256$iterations$salt$subkey" (Base64 parts). The leading '$' tells these hashes
    /// from the older ones salted with the login name, which begin with a letter or digit.
    /// </summary>
    public class PasswordHasher : IPasswordHasher
    {
        private const string Prefix = "$pbkdf2-sha256$";
        private const int Iterations = 10000;
        private const int SaltSize = 16;
        private const int SubkeySize = 32;

        public string HashPassword(string password)
        {
            if (password == null)
                throw new ArgumentNullException(nameof(password));

            var salt = new byte[SaltSize];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }
            var subkey = Derive(password, salt, Iterations, SubkeySize);
            // For example "$pbkdf2-sha256$10000$" followed by 24 Base64 characters for the 16-byte
            // salt, a '$', and 44 Base64 characters for the 32-byte subkey.
            return $"{Prefix}{Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(subkey)}";
        }

        public bool VerifyHashedPassword(string hashedPassword, string providedPassword)
        {
            if (string.IsNullOrEmpty(hashedPassword) || providedPassword == null)
                return false;
            if (!hashedPassword.StartsWith(Prefix, StringComparison.Ordinal))
                return false;

            // After the prefix the string must split into exactly three parts: the iteration
            // count, the salt and the subkey.
            var parts = hashedPassword.Substring(Prefix.Length).Split('$');
            // The iteration count is taken from the stored hash, not from the constant, so hashes
            // made with a different count still verify.
            if (parts.Length != 3 || !int.TryParse(parts[0], out var iterations) || iterations <= 0)
                return false;

            byte[] salt, expected;
            try
            {
                salt = Convert.FromBase64String(parts[1]);
                expected = Convert.FromBase64String(parts[2]);
            }
            catch (FormatException)
            {
                return false;
            }
            // An empty stored subkey is rejected, because deriving zero bytes would make every
            // password compare equal.
            if (expected.Length == 0)
                return false;

            // Deriving as many bytes as were stored gives two arrays of the same length, which
            // FixedTimeEquals needs in order to return true.
            var actual = Derive(providedPassword, salt, iterations, expected.Length);
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }

        /// <summary>
        /// Older hashes: hex SHA-256 of the login name (lower case) followed by the password.
        /// Hashes of the current form are checked as such.
        /// </summary>
        public bool VerifyHashedPassword(string hashedPassword, string providedName, string providedPassword)
        {
            if (string.IsNullOrEmpty(hashedPassword) || providedPassword == null)
                return false;
            if (hashedPassword.StartsWith(Prefix, StringComparison.Ordinal))
                return VerifyHashedPassword(hashedPassword, providedPassword);

            using var sha = SHA256.Create();
            // The login name is lowercased, with null treated as empty, and the password is
            // appended directly with no separator between them.
            var digest = sha.ComputeHash(Encoding.UTF8.GetBytes((providedName ?? string.Empty).ToLowerInvariant() + providedPassword));
            // The stored hex is lowercased too, so a stored hash matches whether it was written in
            // upper-case or lower-case hex.
            var expected = Encoding.ASCII.GetBytes(hashedPassword.ToLowerInvariant());
            // BitConverter produces "AB-CD-..."; removing the dashes and lowering the letters
            // gives the 64 hex characters that are compared with the stored text.
            var actual = Encoding.ASCII.GetBytes(BitConverter.ToString(digest).Replace("-", string.Empty).ToLowerInvariant());
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }

        private static byte[] Derive(string password, byte[] salt, int iterations, int size)
        {
            using var pbkdf2 = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256);
            return pbkdf2.GetBytes(size);
        }
    }
}
