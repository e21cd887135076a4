namespace Claims.SeltaNor.SFTP.Enum;

/// <summary>
/// The kind of 837 claim file; professional claims count as medical.
/// </summary>
internal enum ClaimType
{
    Unknown,
    MedicalClaims,
    DentalClaims,
    InstitutionalClaims
}
