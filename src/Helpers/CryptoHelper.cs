/*
 * SHA-256 in hex for the machine fingerprint, and an HMAC-SHA256 licence signature over
 * LicenseInfo.GetPayloadForSignature(). The HMAC key is random, made on first use and kept in the
 * per-user application data folder, so no key lives in the source.
 */
using System.Security.Cryptography;
using System.Text;
using TicketPrinterAgent.Models;

namespace TicketPrinterAgent.Helpers;

public static class CryptoHelper
{
    public static string ComputeSha256(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    public static string CreateLicenseSignature(LicenseInfo license)
    {
        using var hmac = new HMACSHA256(GetSigningKey());
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(license.GetPayloadForSignature())));
    }

    public static bool VerifyLicenseSignature(LicenseInfo license)
    {
        var expected = Encoding.ASCII.GetBytes(CreateLicenseSignature(license));
        var actual = Encoding.ASCII.GetBytes(license.Signature ?? string.Empty);
        return CryptographicOperations.FixedTimeEquals(expected, actual);
    }

    private static byte[] GetSigningKey()
    {
        var path = Path.Combine(AppPaths.AppDataDirectory, "signing.key");

        if (!File.Exists(path))
        {
            Directory.CreateDirectory(AppPaths.AppDataDirectory);
            File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
        }

        return File.ReadAllBytes(path);
    }
}
