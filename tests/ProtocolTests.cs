using EvleLia.Protocol;
using Xunit;

namespace EvleLia.Tests;

public class ProtocolTests
{
    [Fact]
    public void DeviceIdsAreNineDigits()
    {
        var id = DeviceId.Generate();
        Assert.True(DeviceId.IsValid(id));
    }
}
