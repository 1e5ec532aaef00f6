/*
 * Computes a file's SHA-256 by streaming it and returns lowercase hex, which callers compare
 * ignoring case.
 */
using System.Security.Cryptography;
namespace Aurora.Core;
public static class Hashing
{
    public static string Sha256File(string path)
    { using var f = File.OpenRead(path); using var sha = SHA256.Create();
      return Convert.ToHexStringLower(sha.ComputeHash(f)); }
}
