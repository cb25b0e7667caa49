/*
 * Tests that OfflineLicense.Read returns null for malformed tokens, a signature that does not
 * match, and a null or empty modulus, and that machine codes keep their source as a prefix before
 * a hex digest of the value.
 */
using System.Text;
using SwDxfExport.Core;
using Xunit;

namespace SwDxfExport.Tests;

public sealed class LicenseTests
{
    /// <summary>
    /// A payload is base64 JSON with a machine code and an expiry far in the future; a token joins
    /// it to a signature with a dot.
    /// </summary>
    private static readonly string Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(
        "{\"machineCode\":\"" + OfflineLicense.CreateMachineCode("uuid", "1") + "\",\"expiresAt\":\"2100-01-01T00:00:00Z\"}"));

    private static string RandomBase64(int length)
    {
        var bytes = new byte[length];
        Random.Shared.NextBytes(bytes);
        // Setting the top bit keeps the first byte nonzero, so read as a big-endian number the
        // value uses its full length.
        bytes[0] |= 0x80;
        return Convert.ToBase64String(bytes);
    }

    [Theory]
    [InlineData("not a token")]
    [InlineData("a.b.c")]
    [InlineData("@@@.###")]
    public void RefusesAMalformedToken(string token) =>
        Assert.Null(OfflineLicense.Read(token, RandomBase64(256), DateTimeOffset.UtcNow));

    [Fact]
    public void RefusesAWrongSignatureAndAMissingModulus()
    {
        var token = Payload + "." + RandomBase64(256);
        Assert.Null(OfflineLicense.Read(token, RandomBase64(256), DateTimeOffset.UtcNow));
        Assert.Null(OfflineLicense.Read(token, null!, DateTimeOffset.UtcNow));
        Assert.Null(OfflineLicense.Read(token, "", DateTimeOffset.UtcNow));
    }

    [Fact]
    public void MachineCodesNameTheirSourceAndDigestTheValue()
    {
        var code = OfflineLicense.CreateMachineCode("board", "ABC");
        // 64 hex digits make a 32-byte digest, and changing one character of the value changes the
        // code.
        Assert.Matches("^board\\.[0-9a-f]{64}$", code);
        Assert.NotEqual(code, OfflineLicense.CreateMachineCode("board", "ABD"));
    }
}
