namespace SolleRa.S7.Tests;

public class ReadWriteTests
{
    [Fact]
    public async Task WrittenValueReadsBack()
    {
        var (device, plc) = await Wait.RunningPlcAsync("127.0.0.10");
        using (device)
        using (plc)
        {
            plc.WriteDInt(1, "0", -123456);
            Assert.Equal(-123456, plc.ReadValue(1, "0", type: "dint"));
        }
    }
}
