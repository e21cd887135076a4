namespace BackEnd.Tests;

/// <summary>
/// Files under Data/ and the schema folders, copied beside the test assembly.
/// </summary>
internal static class TestData
{
    public static string PathOf(string relativePath) => Path.Combine(AppContext.BaseDirectory, relativePath);

    public static string Eligibility270 => File.ReadAllText(PathOf("Data/eligibility-270.x12"));
}
