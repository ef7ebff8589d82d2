using System.Globalization;
using System.Text.Json.Serialization;

namespace VellaRel.Licensing;

/// <summary>
/// The contents of a licence file: format, product, machine, licensee, optional end date and the
/// signature over <see cref="LicenseCheck.Payload"/>.
/// </summary>
public sealed class LicenseData
{
    /// <summary>Format number of the licence file; see <see cref="LicenseCheck.Format"/>.</summary>
    public int Format { get; init; }

    /// <summary>Product the licence is issued for.</summary>
    public string Product { get; init; } = "";

    /// <summary>Machine code (fingerprint in hex) the licence is bound to.</summary>
    public string Machine { get; init; } = "";

    /// <summary>Name of the licensee, may be empty.</summary>
    public string Licensee { get; init; } = "";

    /// <summary>Last valid day as "yyyy-MM-dd"; null or empty for a licence without an end date.</summary>
    public string? ValidUntil { get; init; }

    /// <summary>ECDSA P-256 signature (IEEE P1363, base64) over <see cref="LicenseCheck.Payload"/>.</summary>
    public string Signature { get; init; } = "";

    /// <summary><see cref="ValidUntil"/> as a date; null when the licence has no (readable) end date.</summary>
    [JsonIgnore]
    public DateTime? ValidUntilDate =>
        DateTime.TryParseExact(ValidUntil, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : null;
}
