namespace dorbeTix.Claims.Service.Util;

/// <summary>
/// Gives the database connection string.
/// </summary>
internal interface IConnectionStringProvider
{
    string GetConnectionString();
}
