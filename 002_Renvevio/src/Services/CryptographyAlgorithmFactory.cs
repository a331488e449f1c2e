/*
 * Creates .NET cryptography objects by name and adds string encryption on top of them. The string
 * helpers take the UTF-8 bytes of a text key and may replace them with their SHA-256 digest. They
 * then create an AesManaged algorithm with the default IV and pass Base64 text through a
 * CryptoStream. A value decrypts only with the same key and the same hashing choice that encrypted
 * it.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Renvevio.Interfaces;

namespace Renvevio.Services
{
  public class CryptographyAlgorithmFactory : ICryptographyAlgorithmFactory
  {
    public CryptographyAlgorithmFactory()
    {
    }

    public SymmetricAlgorithm CreateSymmetricAlgorithm()
    {
      return SymmetricAlgorithm.Create();
    }

    public SymmetricAlgorithm CreateSymmetricAlgorithm(string name)
    {
      return SymmetricAlgorithm.Create(Check.NotNull(name, nameof(name)));
    }

    public SymmetricAlgorithm CreateSymmetricAlgorithm(byte[] key, byte[] iv)
    {
      Check.NotNull(key, nameof(key));
      // Passes the type name "AesManaged" to SymmetricAlgorithm.Create, so this overload always
      // asks for AES; a null iv falls back to the default vector in the next overload.
      return CreateSymmetricAlgorithm(typeof(AesManaged).Name, key, iv);
    }

    public SymmetricAlgorithm CreateSymmetricAlgorithm(string name, byte[] key, byte[] iv)
    {
      Check.NotNull(name, nameof(name));
      Check.NotNull(key, nameof(key));
      // An unrecognised name makes Create return null, so the failure shows up at the Key
      // assignment. Key and IV throw CryptographicException when their lengths do not fit the
      // algorithm; for example, AES keys must be 16, 24 or 32 bytes.
      var algorithm = SymmetricAlgorithm.Create(name);
      algorithm.Key = key;
      algorithm.IV = iv ?? _defaultInitializationVector;
      return algorithm;
    }

    public AsymmetricAlgorithm CreateAsymmetricAlgorithm()
    {
      return AsymmetricAlgorithm.Create();
    }

    public AsymmetricAlgorithm CreateAsymmetricAlgorithm(string name)
    {
      return AsymmetricAlgorithm.Create(Check.NotNull(name, nameof(name)));
    }

    public HashAlgorithm CreateHashAlgorithm()
    {
      return HashAlgorithm.Create();
    }

    public HashAlgorithm CreateHashAlgorithm(string name)
    {
      return HashAlgorithm.Create(Check.NotNull(name, nameof(name)));
    }

    public RandomNumberGenerator CreateRandomNumberGenerator()
    {
      return RandomNumberGenerator.Create();
    }

    public RandomNumberGenerator CreateRandomNumberGenerator(string name)
    {
      return RandomNumberGenerator.Create(Check.NotNull(name, nameof(name)));
    }

    public string EncryptString(string key, string value)
    {
      return HashSymmetricEncrypt(key, value);
    }

    public string DecryptString(string key, string value)
    {
      return HashSymmetricDecrypt(key, value);
    }

    public string HashEncryptString(string key, string value)
    {
      return HashSymmetricEncrypt(key, value, "sha256");
    }

    public string HashDecryptString(string key, string value)
    {
      return HashSymmetricDecrypt(key, value, "sha256");
    }

    private string HashSymmetricEncrypt(string key, string value, string hashName = null)
    {
      // With no hash name the raw UTF-8 bytes become the AES key, so the key text must encode to
      // 16, 24 or 32 bytes; with sha256, any key text becomes a 32-byte key.
      var keyBytes = Encoding.UTF8.GetBytes(key);
      var hashObj = string.IsNullOrEmpty(hashName) ? null : CreateHashAlgorithm(hashName);
      if (hashObj != null)
      {
        keyBytes = hashObj.ComputeHash(keyBytes);
        hashObj.Dispose();
      }

      using (var symmetricAlgorithm = CreateSymmetricAlgorithm(keyBytes, null))
      using (var ms = new MemoryStream())
      using (var cs = new CryptoStream(ms, symmetricAlgorithm.CreateEncryptor(), CryptoStreamMode.Write))
      {
        // Disposing the writer flushes the CryptoStream's final padded block, and that must happen
        // before ms.ToArray; ToArray still works on the closed MemoryStream.
        using (var sw = new StreamWriter(cs))
        {
          sw.Write(value);
        }

        return Convert.ToBase64String(ms.ToArray());
      }
    }

    private string HashSymmetricDecrypt(string key, string value, string hashName = null)
    {
      // value must be Base64 produced by HashSymmetricEncrypt with the same key derivation,
      // otherwise decoding or decryption throws.
      var keyBytes = Encoding.UTF8.GetBytes(key);
      var hashObj = string.IsNullOrEmpty(hashName) ? null : CreateHashAlgorithm(hashName);
      if (hashObj != null)
      {
        keyBytes = hashObj.ComputeHash(keyBytes);
        hashObj.Dispose();
      }

      using (var symmetricAlgorithm = CreateSymmetricAlgorithm(keyBytes, null))
      using (var ms = new MemoryStream(Convert.FromBase64String(value)))
      using (var cs = new CryptoStream(ms, symmetricAlgorithm.CreateDecryptor(), CryptoStreamMode.Read))
      using (var sr = new StreamReader(cs))
      {
        return sr.ReadToEnd();
      }
    }

    public string RandomString(int length)
    {
      if (length <= 0)
      {
        throw new ArgumentOutOfRangeException(nameof(length));
      }

      const string allowedCharSet = "AaBbCcDdEeFfGgHhIiJjKkLlMmNnOoPpQqRrSsTtUuVvWwXxYyZz0123456789";
      using (var generator = CreateRandomNumberGenerator())
      {
        var randomBytes = new byte[length];
        generator.GetBytes(randomBytes);
        // Each random byte picks a character by its remainder over the 62-character set; for
        // example, byte 200 gives 200 % 62 = 14, which is 'H'.
        return new string(randomBytes.Select(s => allowedCharSet[s % allowedCharSet.Length]).ToArray());
      }
    }

    /// <summary>
    /// Used whenever a null IV is passed, which covers every string helper; changing it stops
    /// earlier ciphertexts from decrypting.
    /// </summary>
    private static readonly byte[] _defaultInitializationVector = Convert.FromBase64String("Hz1bcJimxOIfPVtwmKbE4g==");
  }
}
