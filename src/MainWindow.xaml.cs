/*
 * Code-behind for the main window, where the user powers off, restarts or powers on this PC and
 * other PCs now, after a delay or on a schedule, and edits backup, auto-save and work-app
 * settings. Every settings handler reloads the stored settings, changes its fields and saves them
 * back, so each edit starts from what is on disk rather than from a copy held in the window. The
 * lists of PCs, reservations, backup jobs and apps are built in code. The PC and reservation lists
 * are rebuilt only when a joined key of their displayed content differs from the last one, so the
 * 5-second timer and discovery events leave unchanged lists alone. UpdateUi is the one place that
 * derives panel visibility, accent colours, summary and button state from the current choices,
 * guarded by the ready and updating flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace PcTimer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Frozen brushes are read-only and can be shared across elements. UpdateUi swaps Red/RedSoft
    /// into the Accent resources when the action is power off, and Blue/BlueSoft for the other
    /// actions.
    /// </summary>
    private static readonly SolidColorBrush Red = Freeze("#C42B1C");
    private static readonly SolidColorBrush RedSoft = Freeze("#FDF1EF");
    private static readonly SolidColorBrush Blue = Freeze("#005FB8");
    private static readonly SolidColorBrush BlueSoft = Freeze("#EEF4FB");

    private readonly Discovery discovery;
    private readonly App app;
    /// <summary>
    /// Ids chosen as power-on targets. "self" means this PC and is never pruned by RefreshPcs,
    /// while any other id is dropped once the discovery snapshot no longer contains it.
    /// </summary>
    private readonly HashSet<string> selectedTargets = new() { "self" };
    /// <summary>
    /// Each tick re-reads the PC snapshot and the reservations. The key checks in RefreshPcs and
    /// RefreshBooked make a tick with no visible change cheap.
    /// </summary>
    private readonly DispatcherTimer refresh = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// ready stays false until the constructor has filled the combo boxes and loaded settings, so
    /// Changed and Tab_Checked ignore events raised during setup. updating stops UpdateUi from
    /// re-entering itself when it checks WhenAt, which raises Changed again.
    /// </summary>
    private bool ready, updating;

    // 画面を作り直す時は、中身が変わった時だけ。変わっていなければ触らない
    private string? pcKey, bookedKey;

    // 設定を読み込む間は、画面のイベントで保存しない
    private bool loadingSettings;

    /// <summary>
    /// While false, closing the window only hides it (see OnClosing). It must be set to true before
    /// a real close.
    /// </summary>
    public bool AllowClose { get; set; }

    public MainWindow(Discovery discovery, App app)
    {
        InitializeComponent();
        AboutText.Text = $"{AppInfo.NameWithVersion}　Copyright © 2026 bribezo. All rights reserved.";
        this.discovery = discovery;
        this.app = app;

        // Combo contents are positional. The HourBox index equals the hour, the MinuteBox index
        // equals the minute, MonthDayBox indices 0–27 are days 1–28, and index 28 is month end.
        // BuildReservation relies on this mapping.
        for (var i = 0; i < 24; i++) HourBox.Items.Add(i.ToString("00"));
        for (var i = 0; i < 60; i++) MinuteBox.Items.Add(i.ToString("00"));
        for (var i = 1; i <= 28; i++) MonthDayBox.Items.Add(i + "日");
        MonthDayBox.Items.Add("月末");
        // Default schedule time is 23:00 on day 1.
        HourBox.SelectedIndex = 23;
        MinuteBox.SelectedIndex = 0;
        MonthDayBox.SelectedIndex = 0;

        // The refresh is queued onto the window's dispatcher, so RefreshPcs touches controls on
        // the UI thread whichever thread raises Changed.
        discovery.Changed += () => Dispatcher.BeginInvoke(RefreshPcs);
        refresh.Tick += (_, _) => { RefreshPcs(); RefreshBooked(); };
        refresh.Start();

        LoadSettingsUi();
        // ready becomes true after settings are loaded but before the first refreshes below, so
        // the UpdateUi call at the end of the constructor, and the one inside RefreshPcs, actually
        // run.
        ready = true;

        SyncAutostart();   // 声かけで切り替えた後も、画面を同じに合わせる
        ShowHeldNotice();   // 別の窓から開いても、「あとで開く」の知らせを見失わない
        // Re-syncing on every activation keeps the autostart box and the held notice current after
        // changes made while the window was hidden.
        Activated += (_, _) => { SyncAutostart(); ShowHeldNotice(); };

        RefreshPcs();
        RefreshBooked();
        UpdateUi();
    }

    /// <summary>
    /// Parses a hex colour string with BrushConverter and freezes the result. It runs once for each
    /// static field and again each time a list row is built, so every row gets its own frozen
    /// brush.
    /// </summary>
    private static SolidColorBrush Freeze(string hex)
    {
        var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        b.Freeze();
        return b;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Unless AllowClose is set, the close is cancelled and the window stays alive, hidden, so
        // its state and timer keep running. The app is told through NotifyHidden.
        if (!AllowClose)
        {
            e.Cancel = true;
            Hide();          // 消さずに、しまう
            app.NotifyHidden();
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// The checkbox reflects Autostart.IsEnabled rather than the last click, so it corrects itself
    /// if the setting was changed outside this window.
    /// </summary>
    public void SyncAutostart() => AutostartBox.IsChecked = Autostart.IsEnabled;

    /// <summary>
    /// Only requests the change through app.SetAutostart. The box is re-read from
    /// Autostart.IsEnabled on the next activation.
    /// </summary>
    private void Autostart_Click(object sender, RoutedEventArgs e) => app.SetAutostart(AutostartBox.IsChecked == true);

    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // Ignored until the constructor has finished. Each page's visibility follows its tab, and
        // opening a tab also refreshes that tab's data. The "now running" line on the settings
        // page is refreshed only here and after app changes, never by the timer.
        if (!ready) return;
        PageMain.Visibility = TabMain.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageBooked.Visibility = TabBooked.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PagePcs.Visibility = TabPcs.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageSettings.Visibility = TabSettings.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (TabBooked.IsChecked == true) RefreshBooked();
        if (TabPcs.IsChecked == true) RefreshPcs();
        if (TabSettings.IsChecked == true) RefreshNowRunning();
    }

    /// <summary>「あとで開く」と選んで閉じた後は、開くたびにこのお知らせを出す。
    /// 確認すれば、お知らせは自分で消す。</summary>
    private void ShowHeldNotice()
    {
        // Settings are reread on every call, so a notice saved while the window was hidden shows
        // up on the next activation.
        var s = Store.LoadSettings();
        HeldText.Text = s.HeldNotice ?? "";
        HeldPanel.Visibility = Show(!string.IsNullOrEmpty(s.HeldNotice));
    }

    private void HeldOk_Click(object sender, RoutedEventArgs e)
    {
        // Reloading before clearing keeps any other settings saved in the meantime from being
        // overwritten.
        var s = Store.LoadSettings();
        s.HeldNotice = null;
        Store.SaveSettings(s);
        HeldPanel.Visibility = Visibility.Collapsed;
    }

    // --- 設定のページ ---

    private void LoadSettingsUi()
    {
        // Setting IsChecked and SelectedIndex below raises the controls' change events. With this
        // flag set, Settings_Changed and Backup_Changed ignore them instead of saving a
        // half-filled form. The finally block clears the flag even if loading throws.
        loadingSettings = true;
        try
        {
            var s = Store.LoadSettings();
            (s.WorkMode switch
            {
                WorkMode.Wait => ModeWait,
                WorkMode.Skip => ModeSkip,
                WorkMode.Force => ModeForce,
                _ => ModeHibernate,
            }).IsChecked = true;

            // The fallbacks 2 and 1 are item positions, not minute values. An unknown stored value
            // selects that position.
            SelectByTag(WaitBox, s.WaitMaxMinutes, 2);
            SelectByTag(IdleBox, s.IdleMinutes, 1);

            // The options panels are enabled only while their master checkbox is on. The two
            // handlers below keep the same rule.
            AutoSaveBox.IsChecked = s.AutoSaveOffice;
            (s.OfficeOverwrite ? SaveOverwrite : SaveCopy).IsChecked = true;
            AutoSaveOptions.IsEnabled = s.AutoSaveOffice;

            BackupBox.IsChecked = s.BackupEnabled;
            BackupGitBox.IsChecked = s.BackupGit;
            BackupOptions.IsEnabled = s.BackupEnabled;
            RebuildJobs(s);
            RebuildApps(s);
        }
        finally { loadingSettings = false; }
    }

    /// <summary>
    /// Finds the first ComboBoxItem whose string Tag parses to value, so every item's Tag must be a
    /// numeric string. Example: with tags "1", "5" and "10", value 5 gives index 1 and value 7
    /// gives the fallback.
    /// </summary>
    private static void SelectByTag(ComboBox box, int value, int fallback)
    {
        var idx = box.Items.OfType<ComboBoxItem>().ToList()
            .FindIndex(x => int.Parse((string)x.Tag) == value);
        box.SelectedIndex = idx >= 0 ? idx : fallback;
    }

    /// <summary>
    /// The reverse of SelectByTag. It returns fallback when nothing is selected, when the item has
    /// no string Tag, or when the Tag does not parse. Here the callers pass minute values, 120 and
    /// 5, as fallbacks, not positions.
    /// </summary>
    private static int TagOf(ComboBox box, int fallback) =>
        box.SelectedItem is ComboBoxItem { Tag: string t } && int.TryParse(t, out var v) ? v : fallback;

    private void Settings_Changed(object sender, RoutedEventArgs e)
    {
        // 画面を作る途中や読み込み中のイベントでは保存しない
        if (loadingSettings || !IsInitialized || WaitBox == null || IdleBox == null) return;
        // The null checks cover events raised while the window is still being built, before the
        // later controls are assigned.
        var s = Store.LoadSettings();
        // Radio buttons are tested in this order. If none is checked, the mode is Hibernate, which
        // matches the default branch in LoadSettingsUi.
        s.WorkMode = ModeWait.IsChecked == true ? WorkMode.Wait :
                     ModeSkip.IsChecked == true ? WorkMode.Skip :
                     ModeForce.IsChecked == true ? WorkMode.Force : WorkMode.Hibernate;
        s.WaitMaxMinutes = TagOf(WaitBox, 120);
        s.IdleMinutes = TagOf(IdleBox, 5);
        // The Office settings are written only once those controls exist. Until then the stored
        // values are kept unchanged.
        if (AutoSaveBox != null && SaveOverwrite != null)
        {
            s.AutoSaveOffice = AutoSaveBox.IsChecked == true;
            s.OfficeOverwrite = SaveOverwrite.IsChecked == true;
            AutoSaveOptions.IsEnabled = s.AutoSaveOffice;
        }
        Store.SaveSettings(s);
    }

    private void Backup_Changed(object sender, RoutedEventArgs e)
    {
        // Same load-edit-save pattern as Settings_Changed. It also enables or disables the backup
        // options to follow the master box.
        if (loadingSettings) return;
        var s = Store.LoadSettings();
        s.BackupEnabled = BackupBox.IsChecked == true;
        s.BackupGit = BackupGitBox.IsChecked == true;
        Store.SaveSettings(s);
        BackupOptions.IsEnabled = s.BackupEnabled;
    }

    private void RebuildJobs(Settings s)
    {
        // Rows are rebuilt from scratch. Each remove button captures its row index, and after a
        // removal the list is rebuilt from the saved settings, so the indexes are renumbered.
        JobList.Children.Clear();
        for (var i = 0; i < s.BackupJobs.Count; i++)
        {
            var j = s.BackupJobs[i];
            var index = i;
            var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // A blank Dest marks a job that keeps only git records and makes no copy.
            var label = string.IsNullOrWhiteSpace(j.Dest) ? $"{j.Source}\n（git の記録だけ）" : $"{j.Source}\n→ {j.Dest}";
            row.Children.Add(new Border
            {
                Background = Freeze("#F7F7F7"), CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 6, 8, 6),
                Child = new TextBlock { Text = label, FontSize = 12, TextWrapping = TextWrapping.Wrap },
            });

            var remove = new Button
            {
                Content = "×", Style = (Style)FindResource("Secondary"),
                Width = 32, Padding = new Thickness(0), Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            System.Windows.Automation.AutomationProperties.SetName(remove, $"{j.Source} を外す");
            remove.Click += (_, _) =>
            {
                var curr = Store.LoadSettings();
                // If the stored list has shrunk since the rows were built, an out-of-range index
                // removes nothing instead of throwing.
                if (index < curr.BackupJobs.Count) curr.BackupJobs.RemoveAt(index);
                Store.SaveSettings(curr);
                RebuildJobs(curr);
            };
            Grid.SetColumn(remove, 1); row.Children.Add(remove);
            JobList.Children.Add(row);
        }
        NoJobs.Visibility = Show(s.BackupJobs.Count == 0);
        LastBackupText.Text = s.LastBackup == null ? "" : "前回のバックアップ：" + s.LastBackup;
        LastBackupText.Visibility = Show(s.LastBackup != null);
    }

    private void AddJob_Click(object sender, RoutedEventArgs e)
    {
        // Flow: pick a source, then choose Yes to also pick a copy destination or No to keep git
        // records only. Cancelling any dialog, choosing a bad destination, or choosing No for a
        // folder where Backup.FindRepos finds no repository returns without saving anything.
        var pick = new OpenFolderDialog { Title = "バックアップするフォルダを選んでください" };
        if (pick.ShowDialog(this) != true) return;

        string? other = null;
        var copy = MessageBox.Show(this,
            $"「{pick.FolderName}」をほかの場所（NAS・USBなど）にもコピーしますか？\n\n" +
            "「はい」→ コピー先を選びます\n「いいえ」→ git の記録だけ残します",
            "PCタイマー", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);
        if (copy == MessageBoxResult.Cancel) return;

        if (copy == MessageBoxResult.Yes)
        {
            var where = new OpenFolderDialog { Title = "コピー先を選んでください（NAS・USBなど）" };
            if (where.ShowDialog(this) != true) return;
            // The destination is rejected when it is the source folder or lies inside it, so a backup
            // never copies into the folder it is copying; the separator keeps a sibling like "Docs2" apart from "Docs".
            if ((where.FolderName.TrimEnd('\\') + '\\').StartsWith(pick.FolderName.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase))
            { MessageBox.Show(this, "コピー先は、バックアップするフォルダの外を選んでください。", "PCタイマー", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // Example: source "C:\Docs" with destination "c:\docs\old" is rejected because the
            // comparison ignores case. A destination of "D:\Backup" is accepted.
            other = where.FolderName;
        }
        else if (!Backup.FindRepos(pick.FolderName, 3).Any())
        {
            MessageBox.Show(this, "このフォルダには git のフォルダが見つかりませんでした。コピー先を選ぶと、フォルダごとコピーできます。",
                "PCタイマー", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // No duplicate check is made, so adding the same source again appends another job.
        var s = Store.LoadSettings();
        s.BackupJobs.Add(new BackupJob { Source = pick.FolderName, Dest = other });
        Store.SaveSettings(s);
        RebuildJobs(s);
    }

    /// <summary>自動保存した書類が入っているフォルダを開く。</summary>
    private void OpenAutoSaveFolder_Click(object sender, RoutedEventArgs e)
    {
        // The folder is created first so there is something to open even before any document has
        // been auto-saved. UseShellExecute lets the shell open the directory path.
        System.IO.Directory.CreateDirectory(OfficeSaver.BaseFolder);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(OfficeSaver.BaseFolder) { UseShellExecute = true });
    }

    private void RebuildApps(Settings s)
    {
        // Category toggles come first, then one removable button for each custom app name. Every
        // click reloads, edits and saves the settings, then rebuilds this panel from them and
        // refreshes the running list.
        AppWrap.Children.Clear();
        foreach (var c in WorkDetector.Categories)
        {
            var key = c.Key;
            var on = s.WorkApps.Contains(key);
            var b = new System.Windows.Controls.Primitives.ToggleButton { Style = (Style)FindResource("Target"), IsChecked = on };
            b.Content = (on ? "✓ " : "＋ ") + c.Label;
            b.Click += (_, _) =>
            {
                var curr = Store.LoadSettings();
                // Removing before the conditional add makes the stored membership follow the
                // toggle's new state.
                curr.WorkApps.Remove(key);
                if (b.IsChecked == true) curr.WorkApps.Add(key);
                Store.SaveSettings(curr);
                RebuildApps(curr);
                RefreshNowRunning();
            };
            AppWrap.Children.Add(b);
        }

        foreach (var name in s.CustomApps)
        {
            var n = name;
            var b = new Button
            {
                Style = (Style)FindResource("Secondary"),
                Content = n + "　×",
                Margin = new Thickness(0, 0, 6, 6),
                ToolTip = "クリックで外す",
            };
            System.Windows.Automation.AutomationProperties.SetName(b, n + " を外す");
            b.Click += (_, _) =>
            {
                var curr = Store.LoadSettings();
                // Names are compared ignoring case, so every case variant is removed. AddApp_Click
                // uses the same comparison to avoid adding a duplicate.
                curr.CustomApps.RemoveAll(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase));
                Store.SaveSettings(curr);
                RebuildApps(curr);
                RefreshNowRunning();
            };
            AppWrap.Children.Add(b);
        }
    }

    private void AddApp_Click(object sender, RoutedEventArgs e)
    {
        // The text is normalised first. An input that normalises to an empty string adds nothing
        // and leaves the box unchanged.
        var name = WorkDetector.NormalizeName(CustomAppBox.Text);
        if (name.Length == 0) return;
        var s = Store.LoadSettings();
        if (!s.CustomApps.Contains(name, StringComparer.OrdinalIgnoreCase)) s.CustomApps.Add(name);
        Store.SaveSettings(s);
        CustomAppBox.Text = "";
        RebuildApps(s);
        RefreshNowRunning();
    }

    private void CustomAppBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter in the text box behaves like the add button.
        if (e.Key == System.Windows.Input.Key.Enter) AddApp_Click(sender, e);
    }

    private void RefreshNowRunning()
    {
        // Detection uses freshly loaded settings, so it reflects the app list just saved.
        var running = WorkDetector.Detect(Store.LoadSettings());
        NowRunningText.Text = running.Count == 0
            ? "いま見つかっているもの：なし"
            : "いま見つかっているもの：" + string.Join("、", running.Select(a => a.Display));
    }

    // --- 画面の更新 ---

    private void Changed(object sender, RoutedEventArgs e)
    {
        // Shared handler for the main page's inputs. The done message describes the previous
        // choice, so it is hidden as soon as anything changes.
        if (!ready) return;
        DonePanel.Visibility = Visibility.Collapsed;
        UpdateUi();
    }

    /// <summary>
    /// Power off, then restart, is checked first. Any other state counts as power on.
    /// </summary>
    private ActionKind CurrentAction() =>
        ActOff.IsChecked == true ? ActionKind.Off :
        ActRestart.IsChecked == true ? ActionKind.Restart : ActionKind.On;

    /// <summary>
    /// Returns the Tag minutes of the first checked delay button, or 30 when none is checked.
    /// </summary>
    private int SelectedMinutes()
    {
        foreach (var r in new[] { Min15, Min30, Min60, Min120 })
            if (r.IsChecked == true) return int.Parse((string)r.Tag);
        return 30;
    }

    /// <summary>
    /// Each day toggle's Tag must be a DayOfWeek name such as "Monday", because Enum.Parse throws
    /// on anything else.
    /// </summary>
    private IEnumerable<DayOfWeek> SelectedDays() =>
        DaysPanel.Children.OfType<System.Windows.Controls.Primitives.ToggleButton>()
            .Where(t => t.IsChecked == true)
            .Select(t => Enum.Parse<DayOfWeek>((string)t.Tag));

    private void UpdateUi()
    {
        // Skipped before setup and during its own pass. The guard matters because checking WhenAt
        // below fires Changed, which calls back into this method.
        if (!ready || updating) return;
        updating = true;
        try
        {
            var action = CurrentAction();
            // Replaces the application-level resources, so the accent change reaches every element
            // that looks them up dynamically, not only this window.
            System.Windows.Application.Current.Resources["Accent"] = action == ActionKind.Off ? Red : Blue;
            System.Windows.Application.Current.Resources["AccentSoft"] = action == ActionKind.Off ? RedSoft : BlueSoft;

            TargetPanel.Visibility = Show(action == ActionKind.On);

            // このPCをつける時は、時刻を決めて予約するしかない
            var onlyMe = action == ActionKind.On && selectedTargets.Contains("self");
            WhenNow.Visibility = Show(!onlyMe);
            WhenAfter.Visibility = Show(!onlyMe);
            // Powering on a set that includes this PC hides "now" and "after" and forces a fixed
            // time. The nested Changed call returns early, and the lines below already see WhenAt
            // checked.
            if (onlyMe && WhenAt.IsChecked != true) WhenAt.IsChecked = true;

            AfterPanel.Visibility = Show(WhenAfter.IsChecked == true);
            AtPanel.Visibility = Show(WhenAt.IsChecked == true);
            DaysPanel.Visibility = Show(RepWeekly.IsChecked == true);
            MonthPanel.Visibility = Show(RepMonthly.IsChecked == true);

            var (summary, button, ok) = BuildSummary(action);
            SummaryText.Text = summary;
            GoButton.Content = button;
            GoButton.IsEnabled = ok;

            HintText.Text = onlyMe
                ? "このPCは「休んだ状態」になり、時刻になると自動でつきます。"
                : action == ActionKind.On
                    ? "相手のPCに、電源を入れる合図を送ります。"
                    : "実行の1分前にお知らせが出ます。そこで取り消せます。";
        }
        finally { updating = false; }
    }

    private static Visibility Show(bool b) => b ? Visibility.Visible : Visibility.Collapsed;

    private (string summary, string button, bool ok) BuildSummary(ActionKind action)
    {
        // Checks run in this order: power on with no target, then "now", then "after", then weekly
        // with no day, then the scheduled time. Only the first and fourth disable the button.
        if (action == ActionKind.On && selectedTargets.Count == 0)
            return ("電源を入れるPCを選んでください", "電源を入れる", false);

        var what = action switch
        {
            ActionKind.Off => "PCの電源を切ります",
            ActionKind.Restart => "PCを再起動します",
            _ => Text.TargetNames(selectedTargets, discovery.Snapshot()) + " の電源を入れます",
        };
        var doNow = action switch
        {
            ActionKind.Off => "今すぐ電源を切る",
            ActionKind.Restart => "今すぐ再起動する",
            _ => "今すぐ電源を入れる",
        };

        if (WhenNow.IsChecked == true)
            return ($"今すぐ {what}", doNow, true);

        if (WhenAfter.IsChecked == true)
        {
            var m = SelectedMinutes();
            // Whole hours are shown for 60 minutes or more. For example, 120 gives "2時間後" and 15
            // gives "15分後".
            var span = m < 60 ? $"{m}分後" : $"{m / 60}時間後";
            return ($"{span}（{Text.Time(DateTime.Now.AddMinutes(m))}）に {what}", "予約する", true);
        }

        if (RepWeekly.IsChecked == true && !SelectedDays().Any())
            return ("曜日を選んでください", "予約する", false);

        // Built from a full reservation, so the summary shows the same time that Go_Click would
        // store.
        var when = Text.When(BuildReservation(action), DateTime.Now);
        return ($"{when} に {what}", "予約する", true);
    }

    private Reservation BuildReservation(ActionKind action)
    {
        var now = DateTime.Now;
        // Power off and restart always target this PC only, whatever is selected in the target
        // panel.
        var r = new Reservation
        {
            Action = action,
            Targets = action == ActionKind.On ? selectedTargets.ToList() : new List<string> { "self" },
        };

        if (WhenAfter.IsChecked == true)
        {
            r.Repeat = RepeatKind.Once;
            r.At = now.AddMinutes(SelectedMinutes()); // 今から数えて足す
            return r;
        }

        // Math.Max turns an unselected combo index of -1 into 0.
        var time = new TimeSpan(Math.Max(0, HourBox.SelectedIndex), Math.Max(0, MinuteBox.SelectedIndex), 0);
        r.Repeat = RepOnce.IsChecked == true ? RepeatKind.Once :
                   RepDaily.IsChecked == true ? RepeatKind.Daily :
                   RepWeekly.IsChecked == true ? RepeatKind.Weekly : RepeatKind.Monthly;

        var at = now.Date + time;
        // Only a one-off time already past rolls over to tomorrow. At 23:30, choosing 23:00 gives
        // tomorrow at 23:00. Repeating kinds keep today's date.
        if (r.Repeat == RepeatKind.Once && at <= now) at = at.AddDays(1);
        r.At = at;

        // Days and MonthDay are filled for every repeat kind. MonthDay 0 means month end, and
        // index 4 gives day 5.
        r.Days = SelectedDays().ToList();
        r.MonthDay = MonthDayBox.SelectedIndex >= 28 ? 0 : MonthDayBox.SelectedIndex + 1;
        return r;
    }

    private void Go_Click(object sender, RoutedEventArgs e)
    {
        // "Now" is handled without a reservation. Scheduled actions go through BuildReservation
        // and Actions.Reserve.
        var action = CurrentAction();
        if (WhenNow.IsChecked == true)
        {
            if (action == ActionKind.On)
            {
                // "self" is filtered out. UpdateUi already forces a fixed time whenever "self" is
                // part of a power-on set.
                var others = selectedTargets.Where(t => t != "self").ToList();
                Actions.WakeOthers(others);
                // つくのを待つ間も、一覧にすぐ「起動中」と出す
                foreach (var t in others) discovery.MarkWake(t);
                ShowDone("電源を入れる合図を送りました。");
                // Clearing pcKey makes RefreshPcs rebuild the list even if its content key is
                // unchanged.
                pcKey = null;
                RefreshPcs();
            }
            else
            {
                // Powering off or restarting now goes through Actions.ConfirmAndRun, with this
                // window as owner.
                Actions.ConfirmAndRun(action, 10, this);
            }
            return;
        }

        var r = BuildReservation(action);
        try
        {
            // A failed reservation is reported and nothing else changes: the list is not refreshed
            // and no done message appears.
            Actions.Reserve(r);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "予約できませんでした。\n\n" + ex.Message, "PCタイマー", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        RefreshBooked();
        ShowDone("✓ 予約しました：" + Text.Describe(r, discovery.Snapshot(), DateTime.Now) +
                 "（「予約中」で止められます）");

        // 自分を入れた予約は、いま休ませておく。そうしないと「予約したのに、つけずに見逃す」
        if (r.IncludesSelf &&
            MessageBox.Show(this,
                "予約しました。\n\nこのPCは「休んだ状態」から、時刻になると自動でつきます。\n" +
                "（このアプリで「電源を切る」と、自動で休んだ状態になります）\n\n今すぐこのPCを休ませますか？",
                "PCタイマー", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
        {
            // Runs only on an explicit Yes. No is the default button.
            Power.Hibernate();
        }
    }

    private void ShowDone(string text)
    {
        DoneText.Text = text;
        DonePanel.Visibility = Visibility.Visible;
    }

    public void RefreshBooked()
    {
        // Reservations with no next occurrence from now are hidden, and the rest are sorted by
        // their next run time.
        var now = DateTime.Now;
        var pcs = discovery.Snapshot();
        var list = Store.LoadReservations()
            .Select(r => (r, next: r.Next(now)))
            .Where(x => x.next != null)
            .OrderBy(x => x.next!.Value)
            .Select(x => x.r)
            .ToList();

        // The tab badge counts the enabled reservations among those shown.
        var on = list.Count(r => r.Enabled);
        TabBooked.Content = on > 0 ? $"予約中（{on}）" : "予約中";

        // 表示する中身が変わった時だけ、並べ直す
        var rows = list.Select(r => (r.Id, r.Enabled, t: Text.Describe(r, pcs, now))).ToList();
        // The key joins each reservation's Id, Enabled flag and description. Because the
        // description is built with the current time, the list can also rebuild when only its text
        // changes.
        var key = string.Join("|", rows.Select(t => t.Id + t.Enabled + t.t));
        if (key == bookedKey) return;
        bookedKey = key;

        BookedList.Children.Clear();
        foreach (var (id, enabled, text) in rows)
        {
            var inner = new Grid();
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var flip = new StackPanel();
            flip.Children.Add(new TextBlock
            {
                Text = text, TextWrapping = TextWrapping.Wrap,
                Foreground = enabled ? Brushes.Black : Freeze("#6B6B6B"),
            });
            flip.Children.Add(new TextBlock
            {
                Text = enabled ? "動いています" : "止めています",
                FontSize = 12, Foreground = enabled ? Freeze("#1E7B34") : Freeze("#6B6B6B"),
                Margin = new Thickness(0, 2, 0, 0),
            });

            var check = new CheckBox
            {
                IsChecked = enabled, Content = flip,
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 10, 0),
            };
            System.Windows.Automation.AutomationProperties.SetName(check, text);
            check.Click += (_, _) =>
            {
                try { Actions.SetEnabled(id, check.IsChecked == true); }
                catch (Exception ex) { MessageBox.Show(this, "切り替えられませんでした。\n\n" + ex.Message, "PCタイマー", MessageBoxButton.OK, MessageBoxImage.Warning); }
                // The key is cleared even when SetEnabled throws. The rebuild then resets the
                // checkbox to the stored state instead of leaving it flipped.
                bookedKey = null;
                RefreshBooked();
            };

            var del = new Button { Content = "削除", Style = (Style)FindResource("Secondary"), Foreground = Freeze("#5C5C5C") };
            Grid.SetColumn(del, 1);
            del.Click += (_, _) =>
            {
                if (MessageBox.Show(this, "この予約を削除しますか？\n\n" + text, "PCタイマー",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                // The rebuild runs only after a confirmed delete. The prompt defaults to No.
                Actions.Cancel(id);
                bookedKey = null;
                RefreshBooked();
            };

            inner.Children.Add(check);
            inner.Children.Add(del);
            BookedList.Children.Add(new Border
            {
                Style = (Style)FindResource("Card"),
                Background = enabled ? Brushes.White : Freeze("#F7F7F7"),
                Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 0, 8),
                Child = inner,
            });
        }
        NoBooked.Visibility = Show(list.Count == 0);
        BookedHint.Visibility = Show(list.Count > 0);
    }

    private void RefreshPcs()
    {
        // The key covers each PC's id, name, online flag and waking flag. Any change rebuilds the
        // targets, the PC list and finally the summary, because target names and the selection
        // count feed UpdateUi.
        var pcs = discovery.Snapshot();
        var key = string.Join("|", pcs.Select(p => $"{p.Id}{p.Name}{p.Online}{p.Waking}"));
        if (key == pcKey) return;
        pcKey = key;

        // Targets that have vanished from the snapshot are dropped before RebuildTargets, so a
        // summary or reservation never names a PC that is no longer listed.
        selectedTargets.RemoveWhere(t => t != "self" && pcs.All(p => p.Id != t));
        RebuildTargets(pcs);

        PcList.Children.Clear();
        for (var i = 0; i < pcs.Count; i++)
        {
            var p = pcs[i];
            var grid = new Grid { MinHeight = 52 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var dot = new System.Windows.Shapes.Ellipse
            {
                Width = 12, Height = 12, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
                Fill = p.Online ? Freeze("#1E7B34") : Brushes.White,
                Stroke = p.Online ? null : Freeze("#8A8A8A"), StrokeThickness = 2,
            };

            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new TextBlock { Text = p.Name, FontWeight = FontWeights.SemiBold });
            info.Children.Add(new TextBlock
            {
                Text = p.Online ? "ついています" : p.Waking ? "起動中…" : "消えています",
                FontSize = 12, Foreground = Freeze("#5C5C5C"),
            });
            Grid.SetColumn(info, 1);

            var wake = new Button
            {
                Style = (Style)FindResource(p.Online ? "Secondary" : "Outline"),
                Content = p.Online ? "ついています" : "電源を入れる",
                IsEnabled = !p.Online,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(wake, 2);
            var id = p.Id;
            wake.Click += (_, _) =>
            {
                Actions.WakeOthers(new[] { id });
                discovery.MarkWake(id);
                pcKey = null;
                RefreshPcs();
            };

            grid.Children.Add(dot);
            grid.Children.Add(info);
            grid.Children.Add(wake);

            var menu = new ContextMenu();
            var remove = new MenuItem { Header = "一覧から外す" };
            // Only asks discovery to remove the entry. The list changes on the next refresh that
            // sees a different snapshot.
            remove.Click += (_, _) => discovery.Remove(id);
            menu.Items.Add(remove);

            PcList.Children.Add(new Border
            {
                Child = grid, ContextMenu = menu, Background = Brushes.Transparent,
                BorderBrush = Freeze("#F0F0F0"), BorderThickness = new Thickness(0, 0, 0, i < pcs.Count - 1 ? 1 : 0),
            });
        }

        PcCard.Visibility = Show(pcs.Count > 0);
        NoPcs.Visibility = Show(pcs.Count == 0);
        WakeAllButton.Visibility = Show(pcs.Count > 0);
        WakeAllButton.IsEnabled = pcs.Any(p => !p.Online);
        UpdateUi();
    }

    private void RebuildTargets(List<PcInfo> pcs)
    {
        TargetWrap.Children.Clear();
        // "This PC" is always offered first, followed by the PCs in snapshot order.
        var list = new List<(string id, string name)> { ("self", "このPC") };
        list.AddRange(pcs.Select(p => (p.Id, p.Name)));
        foreach (var (id, name) in list)
        {
            var chosen = selectedTargets.Contains(id);
            var b = new System.Windows.Controls.Primitives.ToggleButton
            {
                Style = (Style)FindResource("Target"), IsChecked = chosen,
            };
            b.Content = (chosen ? "✓ " : "＋ ") + name;
            b.Checked += (_, _) => { selectedTargets.Add(id); b.Content = "✓ " + name; DonePanel.Visibility = Visibility.Collapsed; UpdateUi(); };
            b.Unchecked += (_, _) => { selectedTargets.Remove(id); b.Content = "＋ " + name; DonePanel.Visibility = Visibility.Collapsed; UpdateUi(); };
            TargetWrap.Children.Add(b);
        }
    }

    private void WakeAll_Click(object sender, RoutedEventArgs e)
    {
        // Targets every PC that is currently offline, using the same wake, mark and forced-refresh
        // steps as the single-PC button.
        var ids = discovery.Snapshot().Where(p => !p.Online).Select(p => p.Id).ToList();
        Actions.WakeOthers(ids);
        foreach (var id in ids) discovery.MarkWake(id);
        pcKey = null;
        RefreshPcs();
    }
}
