namespace PcTimer;

/// <summary>切る前の自動保存の結果。</summary>
public sealed class SaveReport
{
    public DateTime At { get; set; }
    public string Folder { get; set; } = "";
    public List<SavedFile> Files { get; set; } = new();
}
