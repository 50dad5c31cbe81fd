/*
 * Groups the detected processes under one display label and formats them for a list.
 */
namespace PcTimer;

/// <summary>動いている仕事用のアプリ。表示名ごとにプロセスをまとめる。</summary>
public sealed class WorkApp
{
    public string Label { get; init; } = "";
    public List<string> Titles { get; init; } = new();
    public List<int> Pids { get; init; } = new();

    /// <summary>一覧に出す表示。見出しが取れたらそれを添える。</summary>
    public string Display
    {
        get
        {
            // Shows up to two distinct non-blank titles, e.g. Excel：a、b; with no titles, more than
            // one PID adds a count, e.g. PowerShell（3つ）.
            var shown = Titles.Where(t => !string.IsNullOrWhiteSpace(t)).Distinct().Take(2).ToList();
            if (shown.Count > 0) return Label + "：" + string.Join("、", shown);
            return Pids.Count > 1 ? $"{Label}（{Pids.Count}つ）" : Label;
        }
    }
}
