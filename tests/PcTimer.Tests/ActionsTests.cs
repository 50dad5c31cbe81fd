using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace PcTimer.Tests;

public class ActionsTests : TempStore
{
    private const string Mac = "0A1B2C3D4E5F";
    private readonly string? home = Environment.GetEnvironmentVariable("HOME");

    public ActionsTests()
    {
        // The work check looks for downloads under the home folder, so it gets one of its own.
        Environment.SetEnvironmentVariable("HOME", Dir);
        Store.SaveSettings(new Settings { WorkApps = new(), BroadcastAddress = "127.0.0.1" });
        Store.SavePcs(new() { new PcInfo { Id = "pc2", Name = "居間のPC", Mac = Mac } });
    }

    public override void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", home);
        base.Dispose();
    }

    private static Reservation Saved(Reservation r)
    {
        var list = Store.LoadReservations();
        list.Add(r);
        Store.SaveReservations(list);
        return r;
    }

    private void Download()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "Downloads"));
        File.WriteAllText(Path.Combine(Dir, "Downloads", "movie.mp4.crdownload"), "x");
    }

    private static void SetMode(WorkMode mode)
    {
        var s = Store.LoadSettings();
        s.WorkMode = mode;
        Store.SaveSettings(s);
    }

    [Fact]
    public void NextReservationIsTheSoonestEnabledOne()
    {
        var now = DateTime.Now;
        Saved(new Reservation { Id = "stopped", Repeat = RepeatKind.Once, At = now.AddMinutes(5), Enabled = false });
        Saved(new Reservation { Id = "past", Repeat = RepeatKind.Once, At = now.AddMinutes(-5) });
        Saved(new Reservation { Id = "later", Repeat = RepeatKind.Once, At = now.AddHours(2) });
        Saved(new Reservation { Id = "soon", Action = ActionKind.Restart, Repeat = RepeatKind.Once, At = now.AddHours(1) });

        var (r, at) = Actions.NextReservation()!.Value;
        Assert.Equal(("soon", now.AddHours(1)), (r.Id, at));
    }

    [Fact]
    public void RunDoesNothingWhenStoppedMissingOrSkippedToday()
    {
        Saved(new Reservation { Id = "off", Action = ActionKind.Off, Targets = { "self" }, Repeat = RepeatKind.Daily, At = DateTime.Now });
        Saved(new Reservation { Id = "stopped", Action = ActionKind.Off, Repeat = RepeatKind.Daily, Enabled = false });
        Assert.Null(Actions.PlanRun("stopped"));
        Assert.Null(Actions.PlanRun("missing"));

        var s = Store.LoadSettings();
        s.SkipDate = DateTime.Today;
        Store.SaveSettings(s);
        Assert.Null(Actions.PlanRun("off"));
        Assert.Contains("今日の予約をやめているので見送りました", File.ReadAllText(Path.Combine(Store.Folder, "log.txt")));

        s.SkipDate = DateTime.Today.AddDays(-1);
        Store.SaveSettings(s);
        Assert.Equal((ActionKind.Off, false), Actions.PlanRun("off"));
    }

    [Theory]
    [InlineData(WorkMode.Skip)]
    [InlineData(WorkMode.Hibernate)]
    [InlineData(WorkMode.Force)]
    public void RunDuringADownloadFollowsTheWorkMode(WorkMode mode)
    {
        Saved(new Reservation { Id = "r", Action = ActionKind.Restart, Repeat = RepeatKind.Daily, At = DateTime.Now });
        SetMode(mode);
        Download();

        var plan = Actions.PlanRun("r");

        var notice = Store.LoadSettings().HeldNotice;
        switch (mode)
        {
            case WorkMode.Skip:
                Assert.Null(plan);
                Assert.Contains("再起動する", notice);
                Assert.Contains("ダウンロードの途中のため見送りました", notice);
                break;
            case WorkMode.Hibernate:
                Assert.Equal((ActionKind.Restart, true), plan);
                Assert.Null(notice);
                break;
            default:
                Assert.Equal((ActionKind.Restart, false), plan);
                break;
        }
    }

    [Fact]
    public void WakeOthersSendsTheMagicPacketToTheStoredMac()
    {
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9));
        listener.Client.ReceiveTimeout = 5000;

        Actions.WakeOthers(new[] { "unknown", "pc2" });

        var from = new IPEndPoint(IPAddress.Any, 0);
        var packet = listener.Receive(ref from);
        Assert.Equal(102, packet.Length);
        Assert.All(packet[..6], b => Assert.Equal(0xFF, b));
        var mac = Convert.FromHexString(Mac);
        for (var i = 0; i < 16; i++) Assert.Equal(mac, packet[(6 + i * 6)..(12 + i * 6)]);
    }

    [Fact]
    public void ScheduledPowerOnWakesTheOtherTargets()
    {
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9));
        listener.Client.ReceiveTimeout = 5000;
        Saved(new Reservation { Id = "on", Action = ActionKind.On, Targets = { "self", "pc2" }, Repeat = RepeatKind.Daily, At = DateTime.Now });

        Assert.Null(Actions.PlanRun("on"));

        var from = new IPEndPoint(IPAddress.Any, 0);
        Assert.Equal(Convert.FromHexString(Mac), listener.Receive(ref from)[6..12]);
    }
}
