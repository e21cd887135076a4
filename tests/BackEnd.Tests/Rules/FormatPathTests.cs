/*
 * Checks how Utils.FormatPath normalizes paths: doubled separators collapse, environment variables
 * expand, and a leading dot resolves against the program's folder.
 */
using LANLADOR.Path;

namespace BackEnd.Tests.Rules;

public class FormatPathTests
{
    [Fact]
    public void A_literal_absolute_path_keeps_its_root()
    {
        Assert.Equal("/tmp/keys/a.pk", Utils.FormatPath("/tmp//keys/a.pk"));
    }

    [Fact]
    public void Variables_are_expanded_and_an_unset_one_drops_its_part()
    {
        Environment.SetEnvironmentVariable("BACKEND_TEST_KEYS", "/var/keys");

        // The unset variable expands to nothing, so its whole segment and separator vanish instead
        // of leaving an empty part.
        Assert.Equal("/var/keys/a.pk", Utils.FormatPath("$BACKEND_TEST_KEYS/$BACKEND_TEST_UNSET/a.pk"));
    }

    [Fact]
    public void A_leading_dot_part_becomes_the_program_folder()
    {
        Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "a.pk"), Path.GetFullPath(Utils.FormatPath("./a.pk")));
    }
}
