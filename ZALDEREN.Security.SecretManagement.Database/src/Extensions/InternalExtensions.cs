/*
 * Maps a database SecretEntity to the SecretMetadata returned by listing. It copies the row ID,
 * name, version, creation date and creating app, and leaves out Secret and Salt, so listings carry
 * no ciphertext.
 */
using ZALDEREN.Security.SecretManagement.Database.Models;
using ZALDEREN.Security.SecretManagement.Database.Models.DTO;

namespace ZALDEREN.Security.SecretManagement.Database.Extensions;

internal static class InternalExtensions
{
    public static SecretMetadata ToMetadata(this SecretEntity secretEntity)
    {
        return new SecretMetadata
               {
                   Id = secretEntity.Id,
                   Name = secretEntity.Name,
                   Version = secretEntity.Version,
                   CreatedAt = secretEntity.CreatedDate,
                   CreatedByApp = secretEntity.CreatedByApp
               };
    }
}
