using Xunit;

namespace TissueCultureProSetup.Tests;

public class SetupCommandLineTests
{
    [Fact]
    public void NoOrBlankArgumentsStartTheWizard()
    {
        Assert.Equal(SetupCommand.Gui, SetupCommandLine.Parse([]));
        Assert.Equal(SetupCommand.Gui, SetupCommandLine.Parse(["", "  "]));
    }

    [Fact]
    public void SelfCheckWinsOverASilentSwitch()
    {
        // Self-check wins whatever the order or case of the switches.
        Assert.Equal(SetupCommand.SelfCheck, SetupCommandLine.Parse(["--silent", "--SETUP-SELF-CHECK"]));
    }

    [Fact]
    public void SilentSwitchesIgnoreCaseExceptSlashS()
    {
        Assert.Equal(SetupCommand.SilentInstallOrUpdate, SetupCommandLine.Parse([" /QUIET "]));
        Assert.Equal(SetupCommand.SilentInstallOrUpdate, SetupCommandLine.Parse(["/S"]));
        // Only uppercase /S counts; lowercase /s is Invalid and does not fall back to the wizard.
        Assert.Equal(SetupCommand.Invalid, SetupCommandLine.Parse(["/s"]));
        Assert.Equal(SetupCommand.Invalid, SetupCommandLine.Parse(["--unknown"]));
    }
}
