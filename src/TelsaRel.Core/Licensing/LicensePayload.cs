namespace TelsaRel.Licensing;

/// <summary>What the vendor signs into a licence: who it is for, the plan and its limits, and the machine it is bound to.</summary>
public sealed class LicensePayload
{
    public string CustomerName { get; init; } = "";
    public string LicenseType { get; init; } = "";
    /// <summary>
    /// Null means the licence never expires, because the lifted comparison in Validate is false for
    /// null.
    /// </summary>
    public DateTimeOffset? ExpiresUtc { get; init; }
    public int MaxDevices { get; init; }
    public List<string> Modules { get; init; } = [];

    /// <summary>Hashes of this machine's fingerprint parts, as <see cref="LicenseService.CreateActivationRequest"/> sends them.</summary>
    public List<string> Fingerprint { get; init; } = [];
}
