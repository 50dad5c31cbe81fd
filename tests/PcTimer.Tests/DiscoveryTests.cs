/*
 * Tests for Discovery send announcements shaped as PCTimer|id|name|mac over UDP to the loopback
 * address on Discovery.Port. One test checks that an announcement carrying this PC's own id is
 * ignored, while another PC is listed online and saved with its MAC. The other checks that a
 * waking mark lasts until the PC is heard, and that Remove drops it from both the snapshot and the
 * store.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace PcTimer.Tests;

public class DiscoveryTests : TempStore
{
    /// <summary>
    /// Runs before each test creates its Discovery, so broadcasts go to 127.0.0.1.
    /// </summary>
    public DiscoveryTests() => Store.SaveSettings(new Settings { BroadcastAddress = "127.0.0.1" });

    private static void Announce(string message)
    {
        using var udp = new UdpClient();
        var data = Encoding.UTF8.GetBytes(message);
        udp.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, Discovery.Port));
    }

    private static void WaitFor(Func<bool> heard)
    {
        // Polls up to 50 times at 100 ms, about five seconds, then asserts, so a silent listener
        // fails instead of hanging.
        for (var i = 0; i < 50 && !heard(); i++) Thread.Sleep(100);
        Assert.True(heard());
    }

    [Fact]
    public void AnotherPcIsListedAndKeptButNotThisOne()
    {
        var own = Store.LoadSettings().PcId;
        using var d = new Discovery();
        var changed = 0;
        d.Changed += () => Interlocked.Increment(ref changed);

        // This PC's own id is sent first, so the single entry asserted below shows that it was
        // skipped.
        Announce($"PCTimer|{own}|ME|001122334455");
        Announce("PCTimer|other|居間のPC|0A1B2C3D4E5F");

        WaitFor(() => changed > 0);
        var pc = Assert.Single(d.Snapshot());
        Assert.True(pc.Online);
        Assert.Equal("居間のPC", pc.Name);
        Assert.Contains(Store.LoadPcs(), p => p.Id == "other" && p.Mac == "0A1B2C3D4E5F");
    }

    [Fact]
    public void MarkWakeShowsWakingUntilHeardAndRemoveDropsThePc()
    {
        Store.SavePcs(new() { new PcInfo { Id = "pc2", Name = "書斎", Mac = "0A1B2C3D4E5F" } });
        using var d = new Discovery();
        var pc = Assert.Single(d.Snapshot());
        // A PC loaded from the store but not yet heard starts neither online nor waking.
        Assert.False(pc.Online || pc.Waking);

        d.MarkWake("pc2");
        Assert.True(Assert.Single(d.Snapshot()).Waking);

        Announce("PCTimer|pc2|書斎|0A1B2C3D4E5F");
        WaitFor(() => d.Snapshot()[0].Online);
        Assert.False(d.Snapshot()[0].Waking);

        d.Remove("pc2");
        Assert.Empty(d.Snapshot());
        Assert.Empty(Store.LoadPcs());
    }
}
