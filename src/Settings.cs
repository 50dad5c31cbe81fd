namespace PcTimer;

/// <summary>設定。画面で変えるとすぐ保存する。</summary>
public sealed class Settings
{
    public WorkMode WorkMode { get; set; } = WorkMode.Hibernate;
    public int WaitMaxMinutes { get; set; } = 120;
    public int IdleMinutes { get; set; } = 5;
    public bool AutoSaveOffice { get; set; }
    public bool OfficeOverwrite { get; set; }
    public bool BackupEnabled { get; set; }
    public bool BackupGit { get; set; }
    public List<BackupJob> BackupJobs { get; set; } = new();
    public string? LastBackup { get; set; }
    public List<string> WorkApps { get; set; } = WorkDetector.DefaultKeys.ToList();
    public List<string> CustomApps { get; set; } = new();
    /// <summary>「今日の予約をやめる」にした日。</summary>
    public DateTime? SkipDate { get; set; }
    /// <summary>前回の実行が残した、画面の上に出すお知らせ。</summary>
    public string? HeldNotice { get; set; }
    /// <summary>ほかのPCを探す合図と、電源を入れる合図の送り先。</summary>
    public string BroadcastAddress { get; set; } = "255.255.255.255";
    /// <summary>ほかのPCから見た、このPCの名札。最初に保存した時に決まる。</summary>
    public string PcId { get; set; } = Guid.NewGuid().ToString("N");
}
