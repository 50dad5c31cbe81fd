using System.Diagnostics;
using Xunit;

namespace PcTimer.Tests;

public class WorkDetectorTests
{
    [Fact]
    public void DetectFindsAnOwnNameGivenWithExe()
    {
        // The test host's parent, the dotnet runner, stands in for a watched app; this process itself never counts.
        var s = new Settings { WorkApps = new(), CustomApps = { "dotnet.exe" } };
        using var self = Process.GetCurrentProcess();

        var found = WorkDetector.Detect(s);

        var app = Assert.Single(found);
        Assert.Equal("dotnet", app.Label);
        Assert.DoesNotContain(self.Id, app.Pids);
        Assert.Empty(WorkDetector.Detect(new Settings { WorkApps = new() }));
    }
}
