namespace TalleTec.Services;

/// <summary>What one TLS certificate check found; Error is set when no certificate was read.</summary>
internal sealed record SslCertReport(
    string Host,
    int Port,
    string? Address,
    string? Error,
    string? Protocol,
    CertLevel Level,
    string Summary,
    IReadOnlyList<CertCheck> Checks,
    IReadOnlyList<CertField> Fields);
