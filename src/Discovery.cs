using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace PcTimer;

/// <summary>
/// 同じネットワークでこのアプリを動かしているPCを探す。
/// ときどき UDP で名札（Id・名前・MAC）を流し、同じポートで聞く。見つけたPCは消えていても一覧に残す。
/// </summary>
public sealed class Discovery : IDisposable
{
    public const int Port = 47863;
    private const string Tag = "PCTimer";
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(10);
    // Online while heard within the last three announcements.
    private static readonly TimeSpan OnlineFor = TimeSpan.FromSeconds(35);
    private static readonly TimeSpan WakingFor = TimeSpan.FromMinutes(3);

    private readonly object gate = new();
    private readonly List<PcInfo> known = Store.LoadPcs();
    private readonly Dictionary<string, DateTime> heard = new();
    private readonly Dictionary<string, DateTime> waking = new();
    private readonly string id;
    private readonly byte[] announcement;
    private readonly IPEndPoint broadcast;
    private readonly UdpClient udp;
    private readonly Timer timer;
    private string lastKey = "";
    private volatile bool disposed;

    /// <summary>一覧か、PCの状態が変わった時。聞き取り用のスレッドから呼ばれる。</summary>
    public event Action? Changed;

    public Discovery()
    {
        var s = Store.LoadSettings();
        // Saved once so that PcId, made new with the first settings, stays the same next time.
        Store.SaveSettings(s);
        id = s.PcId;
        broadcast = new IPEndPoint(IPAddress.Parse(s.BroadcastAddress), Port);
        announcement = Encoding.UTF8.GetBytes($"{Tag}|{id}|{Environment.MachineName}|{OwnMac()}");
        udp = new UdpClient(new IPEndPoint(IPAddress.Any, Port)) { EnableBroadcast = true };
        new Thread(Listen) { IsBackground = true, Name = "Discovery" }.Start();
        timer = new Timer(_ => Tick(), null, TimeSpan.Zero, Every);
    }

    /// <summary>ほかのPCの一覧。このPCは入らない。</summary>
    public List<PcInfo> Snapshot()
    {
        var now = DateTime.Now;
        lock (gate)
        {
            return known.Select(p => new PcInfo
            {
                Id = p.Id, Name = p.Name, Mac = p.Mac,
                Online = heard.TryGetValue(p.Id, out var h) && now - h < OnlineFor,
                Waking = waking.TryGetValue(p.Id, out var w) && now - w < WakingFor,
            }).ToList();
        }
    }

    /// <summary>電源を入れる合図を送ったPCを、聞こえるまで「起動中」にする。</summary>
    public void MarkWake(string pcId)
    {
        lock (gate) waking[pcId] = DateTime.Now;
    }

    public void Remove(string pcId)
    {
        lock (gate)
        {
            known.RemoveAll(p => p.Id == pcId);
            heard.Remove(pcId);
            waking.Remove(pcId);
            Store.SavePcs(known);
        }
        RaiseIfChanged();
    }

    private void Tick()
    {
        try { udp.Send(announcement, announcement.Length, broadcast); }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
        // PCs that fell silent go offline without any packet, so the state is checked on each tick.
        RaiseIfChanged();
    }

    private void Listen()
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (!disposed)
        {
            try { Heard(Encoding.UTF8.GetString(udp.Receive(ref from))); }
            catch (SocketException) { }
            catch (ObjectDisposedException) { return; }
        }
    }

    private void Heard(string message)
    {
        var parts = message.Split('|');
        if (parts.Length != 4 || parts[0] != Tag || parts[1] == id) return;
        lock (gate)
        {
            heard[parts[1]] = DateTime.Now;
            waking.Remove(parts[1]);
            var pc = known.Find(p => p.Id == parts[1]);
            if (pc == null || pc.Name != parts[2] || pc.Mac != parts[3])
            {
                if (pc == null) known.Add(pc = new PcInfo { Id = parts[1] });
                pc.Name = parts[2];
                pc.Mac = parts[3];
                Store.SavePcs(known);
            }
        }
        RaiseIfChanged();
    }

    private void RaiseIfChanged()
    {
        var key = string.Join("|", Snapshot().Select(p => $"{p.Id}{p.Name}{p.Online}{p.Waking}"));
        lock (gate)
        {
            if (key == lastKey) return;
            lastKey = key;
        }
        Changed?.Invoke();
    }

    private static string OwnMac() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .Select(n => n.GetPhysicalAddress().ToString())
        .FirstOrDefault(m => m.Length == 12) ?? "";

    public void Dispose()
    {
        disposed = true;
        timer.Dispose();
        udp.Dispose();
    }
}
