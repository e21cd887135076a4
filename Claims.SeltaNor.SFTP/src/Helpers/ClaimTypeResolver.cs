/*
 * Parses an 837's text and maps the implementation reference in its transaction header to a claim
 * type by matching three fixed codes.
 */
using Claims.SeltaNor.SFTP.Enum;
using LANLADOR.Serialization.EDI.Abstractions;
using LANLADOR.Serialization.EDI.Parsers;

namespace Claims.SeltaNor.SFTP.Helpers;

/// <summary>
/// Reads the claim type from the 837's implementation reference in ST03.
/// </summary>
internal class ClaimTypeResolver
{
    public ClaimType GetClaimFileType(string document)
    {
        var ediDocument = EDISerializer.Default.DeserializeAsync<IEDIDocument>(document).GetAwaiter().GetResult();
        var transactionHeader = ediDocument.FindSegmentBySubElementValues("ST", StringComparison.OrdinalIgnoreCase);
        // A missing ST segment, element or sub-element yields null through this chain, and the
        // switch maps null to Unknown.
        var implementationReference = transactionHeader?.GetElements().ElementAtOrDefault(2)?.GetSubElements().FirstOrDefault()?.GetValue();

        // Matching is exact and case-sensitive.
        return implementationReference switch
        {
            "005010X222A1" => ClaimType.MedicalClaims,
            "005010X224A2" => ClaimType.DentalClaims,
            "005010X223A2" => ClaimType.InstitutionalClaims,
            _ => ClaimType.Unknown
        };
    }
}
