/*
 * Hashes and verifies passwords with salted PBKDF2, and handles TOTP secrets, codes and enrollment
 * URIs for two-factor sign-in.
 */
using System.Security.Cryptography;
using OtpNet;
using TallyInsightPro.Application.Interfaces;

namespace TallyInsightPro.Infrastructure.Security;

/// <summary>Salted PBKDF2 (SHA-256); hash and salt are stored as Base64.</summary>
public sealed class Pbkdf2PasswordHasher : IPasswordHasher
{
    private const int Iterations = 100_000;

    public (string hash, string salt) HashPassword(string plainTextPassword)
    {
        // A fresh 16-byte salt per call makes two identical passwords produce different stored
        // hashes.
        var salt = RandomNumberGenerator.GetBytes(16);
        return (Convert.ToBase64String(Derive(plainTextPassword, salt)), Convert.ToBase64String(salt));
    }

    /// <summary>
    /// The hash is recomputed with the stored salt and compared in constant time. Malformed Base64
    /// in either stored value throws FormatException.
    /// </summary>
    public bool Verify(string plainTextPassword, string hash, string salt)
        => CryptographicOperations.FixedTimeEquals(
            Derive(plainTextPassword, Convert.FromBase64String(salt)), Convert.FromBase64String(hash));

    /// <summary>
    /// The output is 32 bytes, the size of one SHA-256 block of output.
    /// </summary>
    private static byte[] Derive(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
}

/// <summary>RFC 6238 codes (30 s steps, 6 digits) with Otp.NET; secrets are Base32.</summary>
public sealed class TotpService : ITotpService
{
    /// <summary>
    /// A 20-byte (160-bit) key encodes to 32 Base32 characters.
    /// </summary>
    public string GenerateSecret() => Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));

    /// <summary>
    /// Trim tolerates pasted whitespace, and the RFC network-delay window also accepts the code
    /// from one step before or after the current one.
    /// </summary>
    public bool VerifyCode(string secret, string code)
        => new Totp(Base32Encoding.ToBytes(secret)).VerifyTotp(code.Trim(), out _, VerificationWindow.RfcSpecifiedNetworkDelay);

    /// <summary>
    /// This builds an otpauth URI, typically shown as a QR code, for enrolling the secret in an
    /// authenticator app.
    /// </summary>
    public string BuildProvisioningUri(string secret, string accountLabel, string issuer = "Tally Insight Pro")
        => new OtpUri(OtpType.Totp, secret, accountLabel, issuer).ToString();
}
