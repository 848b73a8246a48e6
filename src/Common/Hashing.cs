/*
 * Turns a string into a lowercase hexadecimal digest. The string's UTF-8 bytes are hashed by a
 * .NET algorithm through GenerateHashString, or by BouncyCastle for MD5.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Security;

namespace TelmeLix.Common
{
  public static class Hashing
  {
    public static string Sha1(string text)
    {
      using (var hash = new SHA1CryptoServiceProvider())
      {
        return GenerateHashString(hash, text);
      }
    }

    public static string Sha256(string text)
    {
      using (var hash = new SHA256CryptoServiceProvider())
      {
        return GenerateHashString(hash, text);
      }
    }


    public static string Sha384(string text)
    {
      using (var hash = new SHA384CryptoServiceProvider())
      {
        return GenerateHashString(hash, text);
      }
    }

    public static string Sha512(string text)
    {
      using (var hash = new SHA512CryptoServiceProvider())
      {
        return GenerateHashString(hash, text);
      }
    }

    /// <summary>
    /// MD5 goes through BouncyCastle's DigestUtilities instead of a .NET provider, with the same
    /// UTF-8 input and hex output, 32 characters long.
    /// </summary>
    public static string Md5(string text)
    {
      var bytes = Encoding.UTF8.GetBytes(text);
      var hash = DigestUtilities.CalculateDigest("md5", bytes);
      return String.Join(string.Empty, hash.Select(x => x.ToString("x2")));
    }


    /// <summary>
    /// Reads algo.Hash after ComputeHash and writes each byte as two lowercase hex digits, so
    /// SHA-256 yields 64 characters and SHA-1 yields 40.
    /// </summary>
    private static string GenerateHashString(HashAlgorithm algo, string text)
    {
      var bytes = Encoding.UTF8.GetBytes(text);
      algo.ComputeHash(bytes);

      return String.Join(string.Empty, algo.Hash.Select(x => x.ToString("x2")));
    }
  }
}
