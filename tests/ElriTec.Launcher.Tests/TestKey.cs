/*
 * TestKey signs update payloads with two separate RSA keys. Signer's envelopes verify against
 * Signer's PublicPem, and Stranger's fail against it. Sha gives the lowercase hex SHA-256 digest
 * that manifests carry.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ElriTec.Launcher.Tests;

/// <summary>An RSA key made for the tests, signing as the portal does.</summary>
sealed class TestKey
{
    public static readonly TestKey Signer = new(), Stranger = new();
    /// <summary>
    /// Web defaults write camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private readonly RSA rsa = RSA.Create(2048);
    public string PublicPem => rsa.ExportSubjectPublicKeyInfoPem();
    public byte[] Sign(byte[] data) => rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    public static byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value, Web);
    public byte[] Envelope(object payload)
    {
        var bytes = Json(payload);
        // The signature covers the exact JSON bytes that are base64-encoded as payload, so
        // verification needs those bytes, not re-serialized JSON.
        return Json(new { payload = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(Sign(bytes)) });
    }
    public static string Sha(string text) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
