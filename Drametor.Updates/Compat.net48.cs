/*
 * Supplies two extension members: an ECDsa import that takes a SubjectPublicKeyInfo only when it
 * starts with P256Header and carries a raw point after it, and a CreateDirectory on
 * DirectorySecurity that passes the path and that security to Directory.CreateDirectory.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;

namespace Drametor.Updates;

/// <summary>The members that net48 lacks and the update library calls.</summary>
static class Compat
{
    // DER header of a SubjectPublicKeyInfo for an uncompressed NIST P-256 key.
    static readonly byte[] P256Header = Convert.FromBase64String("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE");

    extension(ECDsa key)
    {
        public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
        {
            // Input shorter than the header plus 64 bytes, or with any other leading bytes, throws
            // before anything is imported.
            if (source.Length < P256Header.Length + 64 || !source[..P256Header.Length].SequenceEqual(P256Header))
                throw new CryptographicException("Chave pública não suportada.");
            key.ImportParameters(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint
                {
                    X = source.Slice(P256Header.Length, 32).ToArray(),
                    Y = source.Slice(P256Header.Length + 32, 32).ToArray()
                }
            });
            // Counts exactly the header plus 64 bytes as read; any bytes after the point are left
            // unread rather than rejected.
            bytesRead = P256Header.Length + 64;
        }
    }

    extension(DirectorySecurity security)
    {
        public DirectoryInfo CreateDirectory(string path) => Directory.CreateDirectory(path, security);
    }
}
