using System.Data;

namespace BackEnd.Tests.Database;

public class DatabaseAsyncTests
{
    [Fact]
    public async Task The_issuer_key_query_returns_the_first_value_stored_for_the_name()
    {
        using var file = new StandInDatabase("sysopts.sql");
        await file.RunAsync(["INSERT INTO SYSOPTS_ROWS (\"Name\", \"Value\") VALUES ('other', 'o1'), ('issuer', 'i1'), ('issuer', 'i2')"]);
        await using var database = file.Open();
        await database.OpenConnectionAsync();

        // The query text of the claims service's DbJwtSecretProvider.
        var command = await database.CreateCommandAsync();
        command.SetText(@"
            SELECT ""Value""
            FROM SYSOPTS
            WHERE ""Name"" = :name
            AND ROWNUM = 1");
        {
            using var parameterBuilder = command.CreateParameter();
            var parameter = parameterBuilder.GetParameter();
            parameter.SetName("name");
            parameter.SetDataType(DbType.String);
            parameter.SetValue("issuer");
        }

        Assert.Equal("i1", await database.ExecuteScalarAsync(command));
    }
}
