/*
 * Builds the notification-area icon and its right-click menu, whose items forward to App, Actions,
 * Store and Autostart. The constructor creates the fixed items once and keeps references to the
 * ones whose text or check mark changes. Refresh runs on every Opening event, rewrites those items
 * from the stored settings and reservations, and rebuilds the reservation submenu. A left click on
 * the icon opens the main window instead of the menu.
 */
using System.Windows.Forms;

namespace PcTimer;

/// <summary>
/// トレイに常駐するメニュー。左クリックは画面の表示、右クリックにだけ動作を出す。
/// </summary>
public sealed class Tray : IDisposable
{
    private readonly NotifyIcon icon;
    private readonly ToolStripMenuItem nextItem;
    private readonly ToolStripMenuItem skipItem;
    private readonly ToolStripMenuItem autostartItem;
    private readonly ToolStripMenuItem reservationsItem;
    private readonly App app;

    public Tray(App app)
    {
        this.app = app;

        var menu = new ContextMenuStrip
        {
            Font = new System.Drawing.Font("Yu Gothic UI", 10f)
        };

        // This item is disabled and only displays the next reservation; its text stays empty until
        // Refresh fills it in.
        nextItem = new ToolStripMenuItem("") { Enabled = false };
        menu.Items.Add(nextItem);
        menu.Items.Add(new ToolStripSeparator());

        Add(menu, "今すぐ電源を切る", () => app.RunNow(ActionKind.Off));
        Add(menu, "今すぐ再起動", () => app.RunNow(ActionKind.Restart));
        Add(menu, "30分後に電源を切る", () => app.ReserveOffAfter(30));
        menu.Items.Add(new ToolStripSeparator());

        reservationsItem = new ToolStripMenuItem("予約（チェックで動く）");
        menu.Items.Add(reservationsItem);

        skipItem = Add(menu, "今日の予約をやめる", app.ToggleSkipToday);
        Add(menu, "画面を開く", app.ShowMain).Font = new System.Drawing.Font(menu.Font, System.Drawing.FontStyle.Bold);
        menu.Items.Add(new ToolStripSeparator());

        // Autostart.IsEnabled is read at click time, so the item flips whatever the current state
        // is.
        autostartItem = Add(menu, "Windowsの起動時に起動する", () => app.SetAutostart(!Autostart.IsEnabled));
        Add(menu, "終了", app.Quit);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem(AppInfo.NameWithVersion + "  © 2026 bribezo") { Enabled = false });

        menu.Opening += (_, _) => Refresh();

        icon = new NotifyIcon
        {
            Icon = IconFactory.Create(),
            Text = AppInfo.NameWithVersion,
            ContextMenuStrip = menu,
            Visible = true
        };
        icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) app.ShowMain();
        };
    }

    /// <summary>
    /// Returns the new item so the caller can keep it for Refresh or change its font.
    /// </summary>
    private static ToolStripMenuItem Add(ContextMenuStrip menu, string text, Action action)
    {
        var item = new ToolStripMenuItem(text);
        item.Click += (_, _) => action();
        menu.Items.Add(item);
        return item;
    }

    /// <summary>メニューを開くたびに表示を組み直す。</summary>
    private void Refresh()
    {
        var next = Actions.NextReservation();
        // Counts as skipped only when the stored skip date is today; an earlier date, or no date,
        // counts as not skipped.
        var skippedToday = Store.LoadSettings().SkipDate?.Date == DateTime.Today;
        if (next is { } n)
        {
            var label = $"次の予約：{Text.DayLabel(n.At, DateTime.Now)} {Text.Time(n.At)} に{Text.Verb(n.Reservation.Action)}";
            // The day-off note is added only when the next reservation itself falls today.
            if (skippedToday && n.At.Date == DateTime.Today) label += "（今日はお休み）";
            nextItem.Text = label;
        }
        else nextItem.Text = "予約はありません";
        skipItem.Checked = skippedToday;
        autostartItem.Checked = Autostart.IsEnabled;

        reservationsItem.DropDownItems.Clear();
        var now = DateTime.Now;
        var pcs = Store.LoadPcs();
        // Reservations with no next occurrence are left out, and the rest are listed soonest
        // first.
        foreach (var r in Store.LoadReservations()
            .Select(r => (r, at: r.Next(now)))
            .Where(x => x.at is not null)
            .OrderBy(x => x.at)
            .Select(x => x.r))
        {
            var id = r.Id;
            // id and enabled are copied in each iteration, so each handler sets its own
            // reservation to the opposite of the state shown when the menu was built.
            var enabled = r.Enabled;
            var item = new ToolStripMenuItem(Text.Describe(r, pcs, now)) { Checked = enabled };
            item.Click += (_, _) => app.SetReservationEnabled(id, !enabled);
            reservationsItem.DropDownItems.Add(item);
        }
        // An empty submenu is disabled rather than opened with no entries.
        reservationsItem.Enabled = reservationsItem.DropDownItems.Count > 0;
        skipItem.Text = skippedToday ? "今日の予約をやめる（やめています）" : "今日の予約をやめる";
    }

    public void Balloon(string text)
    {
        icon.BalloonTipTitle = "PCタイマー";
        icon.BalloonTipText = text;
        icon.ShowBalloonTip(4000);
    }

    public void Dispose()
    {
        icon.Visible = false;
        icon.Dispose();
    }
}
