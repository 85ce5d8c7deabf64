namespace OblaLin.Licensing;

public enum LicenseState
{
    None,
    Valid,
    ExpiredInGrace,
    Expired,
    Invalid,
}

public sealed record LicenseStatus(LicenseState State, License? License, string Message)
{
    /// <summary>Only a valid license grants findings sync — and only on a plan that
    /// includes it. Free monitoring is never gated: a None/Expired/Invalid license or a Community
    /// plan keeps alerting locally.</summary>
    public bool AllowsFindingsSync =>
        this.State is LicenseState.Valid or LicenseState.ExpiredInGrace
        && this.License!.IncludesFindingsSync;
}

/// <summary>
/// Verifies the license the customer installed. It only ever answers yes or no — it cannot revoke
/// a running monitor or change what it collects; that is the point. Validation runs offline,
/// so a cryptographic license replaces calling home for every check.
/// </summary>
public sealed class LicenseVerifier
{
    /// <summary>An annual subscription that lapses does not cut the customer's DBAs off at midnight.
    /// They get a bounded window in which sync keeps working, with a warning.</summary>
    public static readonly TimeSpan GracePeriod = TimeSpan.FromDays(30);

    private readonly TrustedKeys _keys;
    private readonly TimeProvider _time;

    public LicenseVerifier(TrustedKeys keys, TimeProvider time)
    {
        _keys = keys;
        _time = time;
    }

    public LicenseStatus Check(string? licenseText)
    {
        // Empty or whitespace-only text means no licence, not a forged one, so it reports None
        // rather than Invalid.
        if (string.IsNullOrWhiteSpace(licenseText))
        {
            return new LicenseStatus(LicenseState.None, null,
                "Ingen licens: Community. Al overvågning er gratis; Hub-synkronisering og prioriteret support kræver et abonnement.");
        }

        // Signature failure, unknown key id and malformed text all collapse into Invalid here.
        License? license = SignedDocument.Verify<License>(licenseText, _keys, static l => l.KeyId);
        if (license is null)
        {
            return new LicenseStatus(LicenseState.Invalid, null,
                "Licensen er ugyldig: signaturen passer ikke, eller teksten er beskadiget. Overvågningen fortsætter.");
        }

        DateTimeOffset now = _time.GetUtcNow();
        // The expiry instant itself still counts as valid.
        if (now <= license.ExpiresAt)
        {
            return new LicenseStatus(LicenseState.Valid, license,
                $"{license.Plan} til {license.Customer}, gyldig til {license.ExpiresAt:yyyy-MM-dd}.");
        }
        // Grace runs through ExpiresAt plus 30 days inclusive; for example, expiry on the 1st
        // keeps sync working up to the same time on the 31st of a 30-day month.
        if (now <= license.ExpiresAt + GracePeriod)
        {
            return new LicenseStatus(LicenseState.ExpiredInGrace, license,
                $"Licensen udløb {license.ExpiresAt:yyyy-MM-dd}. Hub-synkronisering fortsætter til {license.ExpiresAt + GracePeriod:yyyy-MM-dd}; forny venligst.");
        }

        // Past grace the licence is still returned, so callers can show plan and customer
        // alongside the expired state.
        return new LicenseStatus(LicenseState.Expired, license,
            $"Licensen udløb {license.ExpiresAt:yyyy-MM-dd}. Overvågningen fortsætter; Hub-synkronisering er stoppet.");
    }
}
