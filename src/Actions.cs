using System.Net;
using System.Net.Sockets;

namespace PcTimer;

/// <summary>
/// 予約・今すぐの操作・タスクから呼ばれた実行。
/// 窓を出す ConfirmAndRun は Actions.Confirm.cs にあり、ここは窓に触れない。
/// </summary>
public static partial class Actions
{
    /// <summary>新しい Id をつけてタスクにし、できたら保存する。失敗は例外で返す。</summary>
    public static void Reserve(Reservation r)
    {
        r.Id = Guid.NewGuid().ToString("N")[..12];
        Scheduler.Register(r);
        var list = Store.LoadReservations();
        list.Add(r);
        Store.SaveReservations(list);
        Store.Log("予約 " + r.Id + " " + Text.Describe(r, Store.LoadPcs(), DateTime.Now));
    }

    public static void Cancel(string id)
    {
        Scheduler.Delete(id);
        var list = Store.LoadReservations();
        list.RemoveAll(r => r.Id == id);
        Store.SaveReservations(list);
    }

    public static void SetEnabled(string id, bool on)
    {
        Scheduler.SetEnabled(id, on);
        var list = Store.LoadReservations();
        foreach (var r in list.Where(r => r.Id == id)) r.Enabled = on;
        Store.SaveReservations(list);
    }

    /// <summary>動いている予約のうち、いちばん先に来るもの。</summary>
    public static (Reservation Reservation, DateTime At)? NextReservation()
    {
        var now = DateTime.Now;
        return Store.LoadReservations()
            .Where(r => r.Enabled)
            .Select(r => (r, next: r.Next(now)))
            .Where(x => x.next != null)
            .OrderBy(x => x.next!.Value)
            .Select(x => ((Reservation, DateTime)?)(x.r, x.next!.Value))
            .FirstOrDefault();
    }

    /// <summary>ほかのPCに、Wake-on-LAN の合図（FF を6つ、続けて MAC を16回）を送る。</summary>
    public static void WakeOthers(IEnumerable<string> ids)
    {
        var pcs = Store.LoadPcs();
        var to = new IPEndPoint(IPAddress.Parse(Store.LoadSettings().BroadcastAddress), 9);
        using var udp = new UdpClient { EnableBroadcast = true };
        foreach (var id in ids)
        {
            var pc = pcs.Find(p => p.Id == id);
            if (pc == null || pc.Mac.Length != 12)
            {
                Store.Log("電源を入れる合図を送れません（MAC がわかりません）: " + id);
                continue;
            }
            var packet = new byte[102];
            Array.Fill(packet, (byte)0xFF, 0, 6);
            var mac = Convert.FromHexString(pc.Mac);
            for (var i = 0; i < 16; i++) mac.CopyTo(packet, 6 + i * 6);
            try
            {
                udp.Send(packet, packet.Length, to);
                Store.Log($"電源を入れる合図 {pc.Name} {pc.Mac}");
            }
            catch (SocketException ex) { Store.Log($"電源を入れる合図を送れませんでした {pc.Name}: {ex.Message}"); }
        }
    }

    /// <summary>
    /// タスクから「--run id」で呼ばれた時に、何をするかを決める。電源を切る・再起動するなら
    /// その操作と、代わりに休ませるかを返し、何もしないなら null。
    /// </summary>
    public static (ActionKind Action, bool Hibernate)? PlanRun(string id)
    {
        var now = DateTime.Now;
        var r = Store.LoadReservations().Find(x => x.Id == id);
        if (r == null || !r.Enabled)
        {
            Store.Log($"予約 {id} はないか、止めてあるので何もしません");
            return null;
        }
        var s = Store.LoadSettings();
        var what = Text.Describe(r, Store.LoadPcs(), now);
        if (s.SkipDate?.Date == now.Date)
        {
            Store.Log($"今日の予約をやめているので見送りました：{what}");
            return null;
        }
        if (r.Action == ActionKind.On)
        {
            WakeOthers(r.Targets.Where(t => t != "self"));
            return null;
        }

        var work = WorkRunning(s);
        if (work != null && s.WorkMode == WorkMode.Wait)
        {
            var until = now.AddMinutes(s.WaitMaxMinutes);
            while (work != null && DateTime.Now < until)
            {
                Store.Log($"作業中なので待ちます（{work}）：{what}");
                Thread.Sleep(TimeSpan.FromMinutes(1));
                work = WorkRunning(s);
            }
        }
        if (work == null || s.WorkMode is WorkMode.Wait or WorkMode.Force)
        {
            Store.Log($"実行します{(work == null ? "" : $"（{work}）")}：{what}");
            return (r.Action, false);
        }
        if (s.WorkMode == WorkMode.Hibernate)
        {
            Store.Log($"作業中なので休ませます（{work}）：{what}");
            return (r.Action, true);
        }
        s.HeldNotice = $"{Text.Time(now)} の予約（{what}）は、{work}のため見送りました。";
        Store.SaveSettings(s);
        Store.Log(s.HeldNotice);
        return null;
    }

    /// <summary>作業中ならその説明、そうでなければ null。</summary>
    private static string? WorkRunning(Settings s)
    {
        var apps = WorkDetector.Detect(s);
        if (apps.Count > 0 && (WorkDetector.SomeoneIsHere(s) || WorkDetector.IsBusy(apps)))
            return string.Join("、", apps.Select(a => a.Display)) + " が作業中";
        return WorkDetector.TransferStatus();
    }

    /// <summary>
    /// 電源を切る・再起動する。その前に、設定どおり Office の書類を保存し、バックアップする。
    /// このPCの電源を入れる予約が残っていれば、切らずに休ませる（休んだ状態からしか起こせない）。
    /// </summary>
    private static void Execute(ActionKind action, bool hibernate)
    {
        var s = Store.LoadSettings();
        if (s.AutoSaveOffice)
        {
            var report = OfficeSaver.SaveAll(s.OfficeOverwrite);
            if (report.Files.Count > 0)
            {
                s.HeldNotice = $"{report.At:M月d日 HH:mm} に、開いていた書類を保存しました。\n" +
                    string.Concat(report.Files.Select(f => $"・{f.App}：{f.Name} → {f.Result}\n")) +
                    "保存先：" + report.Folder;
                Store.SaveSettings(s);
            }
        }
        if (s.BackupEnabled) Backup.Run(s);

        var now = DateTime.Now;
        if (action == ActionKind.Off &&
            Store.LoadReservations().Any(r => r.Enabled && r.IncludesSelf && r.Next(now) != null))
            hibernate = true;
        if (hibernate) Power.Hibernate();
        else if (action == ActionKind.Restart) Power.Restart();
        else Power.Off();
    }
}
