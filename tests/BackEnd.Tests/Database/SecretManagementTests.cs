/*
 * Exercises the database secret manager against a fresh StandInDatabase built from secrets.sql for
 * each test. The first two tests use SecretManagementFactory directly to check versioning,
 * listing, deletion and the exceptions for missing or duplicate names. The last one reaches the
 * same manager through AddSecretManager and dependency injection.
 */
using LANLADOR.Security.SecretManagement.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZALDEREN.Security.SecretManagement.Database.Extensions;
using ZALDEREN.Security.SecretManagement.Database.Factories;

namespace BackEnd.Tests.Database;

public class SecretManagementTests
{
    [Fact]
    public async Task Secrets_are_created_read_updated_by_version_listed_and_deleted()
    {
        using var file = new StandInDatabase("secrets.sql");
        var manager = new SecretManagementFactory("tests-app", file.ConnectionString).GetSecretManagerAsync();

        await manager.CreateSecretAsync("api-key", "first", "the API key");
        await manager.CreateSecretAsync("other", "value");
        Assert.Equal("first", await manager.GetSecretAsync("api-key"));

        // An update adds version 2 and keeps version 1 readable, and a read without a version
        // returns the latest.
        await manager.UpdateSecretAsync("api-key", "second");
        Assert.Equal("second", await manager.GetSecretAsync("api-key"));
        Assert.Equal("first", await manager.GetSecretAsync("api-key", 1));
        Assert.Equal("second", await manager.GetSecretAsync("api-key", 2));

        var listed = (await manager.ListSecretsAsync()).ToList();
        // The list holds one entry per secret, carrying its latest version: api-key at 2 and other
        // at 1, in that order.
        Assert.Equal([("api-key", 2), ("other", 1)], listed.Select(m => (m.GetId(), m.GetVersion())));
        Assert.All(listed, m => Assert.Equal("tests-app", m.GetCreatedByApp()));

        await manager.DeleteSecretAsync("api-key");
        // After a delete, even an older version of the secret is not found.
        await Assert.ThrowsAsync<SecretNotFoundException>(() => manager.GetSecretAsync("api-key", 1));
        Assert.Equal(["other"], (await manager.ListSecretsAsync()).Select(m => m.GetId()));
    }

    [Fact]
    public async Task Missing_secrets_are_not_found_and_existing_ones_cannot_be_created_again()
    {
        using var file = new StandInDatabase("secrets.sql");
        var manager = new SecretManagementFactory("tests-app", file.ConnectionString).GetSecretManagerAsync();
        await manager.CreateSecretAsync("api-key", "first");

        // Creating a name that already exists throws instead of overwriting it; a missing version
        // and a missing name both throw SecretNotFoundException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.CreateSecretAsync("api-key", "again"));
        await Assert.ThrowsAsync<SecretNotFoundException>(() => manager.GetSecretAsync("api-key", 2));
        await Assert.ThrowsAsync<SecretNotFoundException>(() => manager.GetSecretAsync("missing"));
        await Assert.ThrowsAsync<SecretNotFoundException>(() => manager.UpdateSecretAsync("missing", "value"));
        await Assert.ThrowsAsync<SecretNotFoundException>(() => manager.DeleteSecretAsync("missing"));
    }

    [Fact]
    public async Task AddSecretManager_with_a_connection_string_factory_gives_a_manager_that_reads_secrets()
    {
        using var file = new StandInDatabase("secrets.sql");
        await new SecretManagementFactory("tests-app", file.ConnectionString).GetSecretManagerAsync().CreateSecretAsync("api-key", "value");

        var services = new ServiceCollection();
        // Registers the no-op logger for every ILogger<T>, so any logger asked for by the
        // registered services resolves.
        services.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
        // The connection-string factory ignores the service provider it is given and returns this
        // test's database.
        services.AddSecretManager("tests-app", _ => file.ConnectionString);
        await using var provider = services.BuildServiceProvider();
        await using var scope = provider.CreateAsyncScope();

        var manager = scope.ServiceProvider.GetRequiredService<ISecretManagerAsync>();
        Assert.Equal("value", await manager.GetSecretAsync("api-key"));
    }
}
