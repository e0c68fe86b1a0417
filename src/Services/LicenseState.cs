/*
 * Holds license flags and identifiers as settable properties, without validation or behavior.
 */
namespace BrinoRio.Services;

public class LicenseState
{
    public bool IsPro { get; set; }
    public bool HasSentinel { get; set; }
    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public string[] UnlockedThemes { get; set; } = System.Array.Empty<string>();
    public string? EntitlementToken { get; set; }
    public string? OrderId { get; set; }
}
