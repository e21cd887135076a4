// Walks one secret through the secret-management library. The argument is the connection string
// of a database that has the secrets table (ZALDEREN.Security.SecretManagement.Database/sql/secrets.sql).
using ZALDEREN.Security.SecretManagement.Database.Factories;

// Exactly one argument, the connection string, is accepted; any other count prints the usage line
// to standard error and exits with 2.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: SecretManagementExample \"CONNECTION STRING\"");
    return 2;
}

var manager = new SecretManagementFactory("SecretManagementExample", args[0]).GetSecretManagerAsync();
const string id = "example-secret";

await manager.CreateSecretAsync(id, "first value", "created by the example");
Console.WriteLine($"created {id}: {await manager.GetSecretAsync(id)}");

await manager.UpdateSecretAsync(id, "second value");
Console.WriteLine($"updated {id}");
// Passing a version number reads that version, so the value stored before the update is read back
// beside the newest one.
Console.WriteLine($"version 1: {await manager.GetSecretAsync(id, 1)}");
Console.WriteLine($"newest: {await manager.GetSecretAsync(id)}");

foreach (var secret in await manager.ListSecretsAsync())
    Console.WriteLine($"listed {secret.GetId()} version {secret.GetVersion()}, created {secret.GetCreationDate():u} by {secret.GetCreatedByApp()}");

// Deleting comes last so the secret still shows in the listing above; the second listing then
// counts what remains.
await manager.DeleteSecretAsync(id);
Console.WriteLine($"deleted {id}; {(await manager.ListSecretsAsync()).Count()} secrets left");
return 0;
