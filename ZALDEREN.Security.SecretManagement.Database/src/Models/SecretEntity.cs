/*
 * Row shape read from the secrets table: Secret holds the ciphertext, and Salt holds the salt
 * needed to decrypt it.
 */
namespace ZALDEREN.Security.SecretManagement.Database.Models;

internal class SecretEntity
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Secret { get; set; }
    public string Salt { get; set; }
    public int Version { get; set; }
    public DateTime CreatedDate { get; set; }
    public string CreatedByApp { get; set; }
}
