using System.Text;
using System.Windows;

namespace PcTimer;

/// <summary>
/// アプリの始まり。ふだんは窓とトレイを出して常駐し、タスクから「--run id」で呼ばれた時は
/// その予約だけを実行して終わる。
/// </summary>
public partial class App : Application
{
    private Discovery? discovery;
    private MainWindow? window;
    private Tray? tray;
    private bool hiddenNoticeShown;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Scheduler reads schtasks' output in the OEM code page, which .NET has only through this provider.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        if (e.Args.Length == 2 && e.Args[0] == "--run")
        {
            if (Actions.PlanRun(e.Args[1]) is { } run) Actions.ConfirmAndRun(run.Action, 60, null, run.Hibernate);
            Shutdown();
            return;
        }

        discovery = new Discovery();
        window = new MainWindow(discovery, this);
        tray = new Tray(this);
        window.Show();
    }

    public void ShowMain()
    {
        window!.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    /// <summary>窓を閉じた最初の一度だけ、トレイで動き続けていることを知らせる。</summary>
    public void NotifyHidden()
    {
        if (hiddenNoticeShown) return;
        hiddenNoticeShown = true;
        tray?.Balloon("PCタイマーは通知領域で動いています。アイコンから開けます。");
    }

    public void SetAutostart(bool on)
    {
        Autostart.Set(on);
        window?.SyncAutostart();
    }

    public void Quit()
    {
        window!.AllowClose = true;
        window.Close();
        tray?.Dispose();
        discovery?.Dispose();
        Shutdown();
    }

    public void RunNow(ActionKind action) => Actions.ConfirmAndRun(action, 10, window);

    /// <summary>トレイの「30分後に電源を切る」。</summary>
    public void ReserveOffAfter(int minutes)
    {
        var r = new Reservation
        {
            Action = ActionKind.Off, Targets = new() { "self" },
            Repeat = RepeatKind.Once, At = DateTime.Now.AddMinutes(minutes),
        };
        try { Actions.Reserve(r); }
        catch (Exception ex)
        {
            MessageBox.Show("予約できませんでした。\n\n" + ex.Message, "PCタイマー", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        window?.RefreshBooked();
        tray?.Balloon($"{Text.Time(r.At)} に電源を切ります。（「予約中」で止められます）");
    }

    public void ToggleSkipToday()
    {
        var s = Store.LoadSettings();
        s.SkipDate = s.SkipDate?.Date == DateTime.Today ? null : DateTime.Today;
        Store.SaveSettings(s);
    }

    public void SetReservationEnabled(string id, bool on)
    {
        try { Actions.SetEnabled(id, on); }
        catch (Exception ex)
        {
            MessageBox.Show("切り替えられませんでした。\n\n" + ex.Message, "PCタイマー", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        window?.RefreshBooked();
    }
}
