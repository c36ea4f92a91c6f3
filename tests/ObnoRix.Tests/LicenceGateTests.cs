/*
 * Checks the licence gate on DataSwitch: solved by the plain host, it reports a licence error and
 * outputs nothing; solved behind the licence, it passes the chosen input.
 */
using Grasshopper.Kernel.Types;
using ObnoRix.GH;
using Xunit;

namespace ObnoRix.Tests;

public class LicenceGateTests
{
    [Fact]
    public void ComponentSolvedByTheHostIsStoppedByTheLicenceCheck()
    {
        // False as the third input selects the second value, 2.
        var component = Host.Solve<DataSwitch>(new GH_Integer(1), new GH_Integer(2), false);

        Assert.Contains(component.Errors(), m => m.StartsWith("Bản quyền không hợp lệ: "));
        Assert.Empty(component.Out(0));
    }

    [Fact]
    public void DataSwitchBehindTheLicencePassesTheChosenTree()
    {
        var component = Host.SolveBehindLicence<DataSwitch>(new GH_Integer(1), new GH_Integer(2), false);

        Assert.Equal(2, ((GH_Integer)Assert.Single(component.Out(0))).Value);
    }
}
