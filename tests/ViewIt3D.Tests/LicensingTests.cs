/*
 * Checks licence verification and EULA acceptance. Each licence is built from fixed fields and
 * signed with a per-instance P-256 key over the string from LicenseCheck.Payload, then serialized
 * as JSON. LicenseCheck.Verify gets that text, the expected product and a public key, and must
 * return the matching LicenseProblem for a valid, altered, foreign-product, newer-format,
 * unreadable or wrongly keyed licence. The EULA test uses a throwaway temp folder and deletes it
 * afterwards.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaRel.Licensing;
using ViewIt3D.Core.Licensing;

namespace ViewIt3D.Tests;

public sealed class LicensingTests
{
    /// <summary>Copy of LicenseState.PublicKey (App), the product's own key.</summary>
    private const string ProductKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEEDl78frQQphR+DYEXle2DimgyHst+wbj+qCNTvE63VlfVQN2rfDQOqPcICtZKVCrWipa8wrdKVUsvB+0Q37o6Q==";

    /// <summary>
    /// xUnit builds a new class instance per test, so each test signs with its own fresh key pair;
    /// TestKey exports its public half as base64 SubjectPublicKeyInfo, the same form as ProductKey.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private string TestKey => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

    /// <summary>A licence signed with the test's own key pair.</summary>
    private string SignedLicense(string product = "ViewIT3D", int format = 1)
    {
        var data = new LicenseData { Format = format, Product = product, Machine = "ab12", Licensee = "Test GmbH", ValidUntil = "2030-06-30" };
        // The signature covers the Payload string, not the JSON text, so the JSON layout may vary
        // while every signed field must still match.
        var sig = _key.SignData(Encoding.UTF8.GetBytes(LicenseCheck.Payload(data)), HashAlgorithmName.SHA256);
        // Web defaults give camelCase property names; Signature sits beside the data fields in the
        // same object.
        return JsonSerializer.Serialize(new { data.Format, data.Product, data.Machine, data.Licensee, data.ValidUntil, Signature = Convert.ToBase64String(sig) },
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
    }

    [Fact]
    public void Verify_SignedLicense_ReturnsNoneAndData()
    {
        Assert.Equal(LicenseProblem.None, LicenseCheck.Verify(SignedLicense(), "ViewIT3D", TestKey, out var data));
        Assert.Equal("ab12", data!.Machine);
        Assert.Equal("Test GmbH", data.Licensee);
        Assert.Equal(new DateTime(2030, 6, 30), data.ValidUntilDate);
    }

    /// <summary>
    /// The date is edited in the JSON without re-signing, so parsing succeeds and only the
    /// signature check can reject it.
    /// </summary>
    [Fact]
    public void Verify_ChangedField_IsBadSignature() =>
        Assert.Equal(LicenseProblem.BadSignature,
            LicenseCheck.Verify(SignedLicense().Replace("2030-06-30", "2099-06-30"), "ViewIT3D", TestKey, out _));

    [Fact]
    public void Verify_OtherProduct_IsWrongProduct() =>
        Assert.Equal(LicenseProblem.WrongProduct, LicenseCheck.Verify(SignedLicense("Other"), "ViewIT3D", TestKey, out _));

    [Fact]
    public void Verify_NewerFormat_IsRefused() =>
        Assert.Equal(LicenseProblem.NewerFormat, LicenseCheck.Verify(SignedLicense(format: 2), "ViewIT3D", TestKey, out _));

    [Theory]
    [InlineData("kein JSON")]
    [InlineData("{\"format\":1,\"product\":\"ViewIT3D\"}")]
    public void Verify_NotALicense_IsUnreadable(string text) =>
        Assert.Equal(LicenseProblem.Unreadable, LicenseCheck.Verify(text, "ViewIT3D", TestKey, out _));

    /// <summary>
    /// The test licence was signed with the test key, so checking it against ProductKey must fail;
    /// Verify relies on the key passed in.
    /// </summary>
    [Fact]
    public void Verify_TestLicenseWithProductKey_IsRefused() =>
        Assert.Equal(LicenseProblem.BadSignature, LicenseCheck.Verify(SignedLicense(), "ViewIT3D", ProductKey, out _));

    [Fact]
    public void EulaAcceptance_AcceptsOnlyTheAcceptedVersion()
    {
        var dir = Directory.CreateTempSubdirectory("eula");
        try
        {
            // The "sub" folder does not exist yet, so Accept has to create it.
            var acceptance = new EulaAcceptance(Path.Combine(dir.FullName, "sub", "Lizenzbedingungen.json"));
            Assert.False(acceptance.IsAccepted(Eula.Version));
            acceptance.Accept(Eula.Version);
            Assert.True(acceptance.IsAccepted(Eula.Version));
            // Acceptance holds only for the exact version string; any other version counts as not
            // accepted.
            Assert.False(acceptance.IsAccepted(Eula.Version + "-neu"));
        }
        finally { dir.Delete(true); }
    }
}
