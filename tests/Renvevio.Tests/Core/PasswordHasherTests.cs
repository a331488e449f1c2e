/*
 * Checks that a hash from PasswordHasher differs from the plain password and verifies only that
 * exact password, failing for a case change and for an empty string.
 */
using Renvevio.Services;
using Xunit;

namespace Renvevio.Tests.Core
{
    public class PasswordHasherTests
    {
        [Fact]
        public void HashedPassword_VerifiesOnlyTheRightPassword()
        {
            var hasher = new PasswordHasher();

            var hash = hasher.HashPassword("S3cret!");

            Assert.NotEqual("S3cret!", hash);
            Assert.True(hasher.VerifyHashedPassword(hash, "S3cret!"));
            Assert.False(hasher.VerifyHashedPassword(hash, "s3cret!"));
            Assert.False(hasher.VerifyHashedPassword(hash, string.Empty));
        }
    }
}
