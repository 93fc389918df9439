/*
 * Parses SHA-256 digests strictly: the text must be exactly 64 lowercase hex characters, and null,
 * other lengths or any other character return false.
 */
namespace MelbeFen.Licensing;

using System.Diagnostics.CodeAnalysis;

public static class LicenseKeyCodec {
    public const int Sha256Length = 32;

    /// <summary>Parses a SHA-256 digest written as exactly 64 lowercase hexadecimal digits.</summary>
    public static bool TryParseLowerSha256(string? hex, [NotNullWhen(true)] out byte[]? digest) {
        digest = null;
        if (hex is null || hex.Length != Sha256Length * 2)
            return false;
        foreach (var character in hex) {
            // This check runs before conversion because Convert.FromHexString also accepts
            // uppercase digits.
            if (character is not (>= '0' and <= '9' or >= 'a' and <= 'f'))
                return false;
        }
        digest = Convert.FromHexString(hex);
        return true;
    }
}
