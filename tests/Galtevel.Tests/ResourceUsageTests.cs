/*
 * Reads the app's resource-usage endpoint twice on a fresh factory and checks that process and
 * disk figures are positive, that CPU was already measurable on the first read, that the second
 * sample is later, and that the data directory reported is the factory's.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace Galtevel.Tests;

public sealed class ResourceUsageTests
{
    [Fact]
    public async Task Reads_live_process_and_disk_figures()
    {
        using var factory = new GaltevelAppFactory();
        using var client = factory.CreateClient();

        var first = (await client.GetJson("/app/resource-usage"))["data"]!;
        var second = (await client.GetJson("/app/resource-usage"))["data"]!;
        foreach (var name in new[] { "workingSetBytes", "privateBytes", "threadCount", "diskTotalBytes", "diskFreeBytes" })
            Assert.True(second[name]!.Value<long>() > 0, name);
        Assert.True(first["cpuPercent"]!.Value<double>() > 0);
        Assert.True(second["sampledAt"]!.Value<DateTime>() > first["sampledAt"]!.Value<DateTime>());
        Assert.Equal(factory.DataDirectory, second["dataDirectory"]!.Value<string>());
    }
}
