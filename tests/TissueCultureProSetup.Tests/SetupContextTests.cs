using System.IO;
using Xunit;

namespace TissueCultureProSetup.Tests;

public class SetupContextTests
{
    [Fact]
    public void FirstTimeSetupLinkIsTheFirstHttpLineTrimmed()
    {
        var context = new SetupContext("app", Directory.CreateTempSubdirectory().FullName, false, false);
        Assert.Null(context.TryReadFirstTimeSetupLink());

        // The text line is skipped, and the first http line wins over the later one, with its
        // spaces trimmed.
        File.WriteAllLines(context.FirstTimeSetupLinkPath, ["Open this link:", "  https://localhost:3000/a  ", "http://localhost:3000/b"]);
        Assert.Equal("https://localhost:3000/a", context.TryReadFirstTimeSetupLink());
    }
}
