/*
 * Reads the JWT issuer key from the SYSOPTS row whose Name matches a fixed key, logging any
 * failure before rethrowing it.
 */
using LANLADOR.Database.SQL.Abstractions;
using System.Data;
using System.Threading.Tasks;

namespace dorbeTix.Claims.Service.Security;

internal sealed class DbJwtSecretProvider : IJwtSecretProvider
{

    private const string SYSOPTS_ISSUER_KEY = "dorbeTixCommunicationAPI_IssuerKey";
    private readonly ILogger<DbJwtSecretProvider> _logger;
    private readonly ISQLDatabaseAsync _databaseAsync;

    public DbJwtSecretProvider ( ILogger<DbJwtSecretProvider> logger, ISQLDatabaseAsync databaseAsync )
    {
        _logger = logger;
        _databaseAsync = databaseAsync;
    }

    public async Task<string> GetKey ()
    {
        try
        {
            return await GetIssuerKey ();
        } catch ( Exception ex )
        {
            _logger.LogError ( ex, "Failed to get issuer key from the database." );
            throw;
        }
    }

    private async Task<string> GetIssuerKey ()
    {
        _logger.LogInformation ( "Getting issuer key from the database." );

        await using var db = _databaseAsync;
        await _databaseAsync.OpenConnectionAsync ();

        var command = await _databaseAsync.CreateCommandAsync ();
        // ROWNUM = 1 limits Oracle to one row, so duplicate names do not fail the scalar query;
        // which duplicate is returned is not fixed by the query.
        command.SetText ( @"
            SELECT ""Value""
            FROM SYSOPTS
            WHERE ""Name"" = :name
            AND ROWNUM = 1" );
        {
            using var parameterBuilder = command.CreateParameter ();

            var parameter = parameterBuilder.GetParameter ();
            parameter.SetName ( "name" );
            parameter.SetDataType ( DbType.String );
            parameter.SetValue ( SYSOPTS_ISSUER_KEY );
        }

        var result = await _databaseAsync.ExecuteScalarAsync ( command );

        // A missing row and a NULL Value both become an exception, which GetKey logs and rethrows.
        if ( result == null || result == DBNull.Value )
            throw new Exception ( "Issuer key not found in the database." );

        _logger.LogInformation ( "Issuer key found in the database." );

        // The first character of the stored value is dropped: a stored '#abc' yields 'abc'. An
        // empty stored value makes the range throw.
        return result.ToString ()?[ 1.. ]!;
    }
}
