using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Security;

namespace TelmeLix.Common
{
  public static class Hashing
  {
    /// <summary>
    /// Each method returns the digest of the UTF-8 bytes of text as lowercase hex with no
    /// separators; a null text throws.
    /// </summary>
    public static string Sha1(string text)
    {
      string result = null;
      using (var hash = new SHA1CryptoServiceProvider())
      {
        result = GenerateHashString(hash, text);
      }
      return result;
    }

    public static string Sha256(string text)
    {
      string result = null;
      using (var hash = new SHA256CryptoServiceProvider())
      {
        result = GenerateHashString(hash, text);
      }
      return result;
    }


    public static string Sha384(string text)
    {
      string result = null;
      using (var hash = new SHA384CryptoServiceProvider())
      {
        result = GenerateHashString(hash, text);
      }
      return result;
    }

    public static string Sha512(string text)
    {
      string result = null;
      using (var hash = new SHA512CryptoServiceProvider())
      {
        result = GenerateHashString(hash, text);
      }
      return result;
    }

    /// <summary>
    /// MD5 goes through BouncyCastle's DigestUtilities rather than System.Security.Cryptography.
    /// </summary>
    public static string Md5(string text)
    {
      var bytes = Encoding.UTF8.GetBytes(text);
      var hash = DigestUtilities.CalculateDigest("md5", bytes);
      return String.Join(string.Empty, hash.Select(x => x.ToString("x2")));
    }


    private static string GenerateHashString(HashAlgorithm algo, string text)
    {
      var bytes = Encoding.UTF8.GetBytes(text);
      // ComputeHash's return value is ignored; the digest is read back from Hash afterwards.
      algo.ComputeHash(bytes);

      var result = algo.Hash;

      // "x2" gives two lowercase hex digits per byte, so SHA-256 yields 64 characters.
      return String.Join(string.Empty, result.Select(x => x.ToString("x2")));
    }
  }
}
