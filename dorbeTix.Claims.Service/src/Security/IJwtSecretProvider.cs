namespace dorbeTix.Claims.Service.Security;

/// <summary>
/// Gives the key that signs the bearer tokens of client applications.
/// </summary>
internal interface IJwtSecretProvider
{
    Task<string> GetKey();
}
