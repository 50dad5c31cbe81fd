namespace PcTimer;

/// <summary>自動保存した書類ひとつの結果。</summary>
public sealed class SavedFile
{
    public string App { get; set; } = "";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Result { get; set; } = "";
    public bool Ok { get; set; }
}
