/*
 * Declares a factory for .NET symmetric, asymmetric, hash and random-number algorithm instances,
 * each with a parameterless overload and a name-based one. It also declares string helpers that
 * encrypt, decrypt and hash with a key, and that produce random strings of a given length.
 */
using System.Security.Cryptography;

namespace Renvevio.Interfaces
{
    public interface ICryptographyAlgorithmFactory
    {
        SymmetricAlgorithm CreateSymmetricAlgorithm();
        SymmetricAlgorithm CreateSymmetricAlgorithm(string name);
        /// <summary>
        /// These overloads take the key and IV from the caller as byte arrays.
        /// </summary>
        SymmetricAlgorithm CreateSymmetricAlgorithm(byte[] key, byte[] iv);
        SymmetricAlgorithm CreateSymmetricAlgorithm(string name, byte[] key, byte[] iv);
        AsymmetricAlgorithm CreateAsymmetricAlgorithm();
        AsymmetricAlgorithm CreateAsymmetricAlgorithm(string name);
        HashAlgorithm CreateHashAlgorithm();
        HashAlgorithm CreateHashAlgorithm(string name);
        RandomNumberGenerator CreateRandomNumberGenerator();
        RandomNumberGenerator CreateRandomNumberGenerator(string name);

        #region  --Advanced Method--

        string EncryptString(string key, string value);

        string DecryptString(string key, string value);

        string HashEncryptString(string key, string value);

        string HashDecryptString(string key, string value);

        string RandomString(int length);

        #endregion
    }
}
