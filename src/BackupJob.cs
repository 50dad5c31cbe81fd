namespace PcTimer;

/// <summary>バックアップするフォルダ。Dest が空なら git の記録だけ。</summary>
public sealed class BackupJob
{
    public string Source { get; set; } = "";
    public string? Dest { get; set; }
}
