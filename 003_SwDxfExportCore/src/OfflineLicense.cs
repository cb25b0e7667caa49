/*
 * Reads an offline licence token: two Base64 parts joined by a dot, a UTF-8 JSON payload with the
 * machine code and expiry, and its RSA PKCS#1 SHA-256 signature. The signature is checked against
 * the product's public modulus (Base64, exponent 65537). A token that is malformed, badly signed,
 * expired, or read without a modulus is refused with null. Machine codes are the hardware source
 * name, a dot and the SHA-256 hex digest of the hardware value.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SwDxfExport.Core
{
    public sealed class OfflineLicense
    {
        private static readonly byte[] Exponent = { 1, 0, 1 };

        private OfflineLicense(string machineCode, DateTimeOffset expiresAt)
        {
            MachineCode = machineCode;
            ExpiresAt = expiresAt;
        }

        /// <summary>Hardware code the licence is bound to, as made by CreateMachineCode.</summary>
        public string MachineCode { get; }

        public DateTimeOffset ExpiresAt { get; }

        public static OfflineLicense Read(string token, string publicModulus, DateTimeOffset now)
        {
            if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(publicModulus)) return null;
            var parts = token.Trim().Split('.');
            if (parts.Length != 2) return null;
            try
            {
                var payload = Convert.FromBase64String(parts[0]);
                var signature = Convert.FromBase64String(parts[1]);
                using (var rsa = RSA.Create())
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Convert.FromBase64String(publicModulus.Trim()),
                        Exponent = Exponent
                    });
                    if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return null;
                }

                var document = JObject.Parse(Encoding.UTF8.GetString(payload));
                var machineCode = (string)document["machineCode"];
                var expiresAt = DateTimeOffset.Parse((string)document["expiresAt"], CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal);
                return string.IsNullOrEmpty(machineCode) || now >= expiresAt ? null : new OfflineLicense(machineCode, expiresAt);
            }
            catch (Exception exception) when (exception is FormatException || exception is CryptographicException
                                              || exception is JsonException || exception is ArgumentException
                                              || exception is InvalidCastException)
            {
                return null;
            }
        }

        /// <summary>"uuid" and "ABC" give "uuid." followed by 64 lower-case hex digits.</summary>
        public static string CreateMachineCode(string source, string value)
        {
            using (var sha256 = SHA256.Create())
            {
                var digest = sha256.ComputeHash(Encoding.UTF8.GetBytes(value ?? ""));
                return source + "." + string.Concat(digest.Select(part => part.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }
    }
}
