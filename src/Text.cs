namespace PcTimer;

/// <summary>一覧・トレイ・タスクの説明で共通に使う言い回し。</summary>
public static class Text
{
    private const string DayNames = "日月火水木金土";

    public static string Time(DateTime t) => t.ToString("HH:mm");

    /// <summary>今日、明日、またはそれ以外の日付（12月15日(火)）。</summary>
    public static string DayLabel(DateTime at, DateTime now) =>
        at.Date == now.Date ? "今日" :
        at.Date == now.Date.AddDays(1) ? "明日" :
        $"{at.Month}月{at.Day}日({DayNames[(int)at.DayOfWeek]})";

    /// <summary>「に」の後に続く動詞。</summary>
    public static string Verb(ActionKind action) => action switch
    {
        ActionKind.Off => "電源を切る",
        ActionKind.Restart => "再起動する",
        _ => "電源を入れる",
    };

    /// <summary>予約がいつ動くか。</summary>
    public static string When(Reservation r, DateTime now)
    {
        var time = Time(r.At);
        return r.Repeat switch
        {
            RepeatKind.Once => $"{DayLabel(r.At, now)} {time}",
            RepeatKind.Daily => $"毎日 {time}",
            // Listed from Monday, the order of the day buttons.
            RepeatKind.Weekly => "毎週 " + string.Join("・", r.Days
                .OrderBy(d => ((int)d + 6) % 7).Select(d => DayNames[(int)d].ToString())) + " " + time,
            _ => $"毎月 {(r.MonthDay == 0 ? "月末" : r.MonthDay + "日")} {time}",
        };
    }

    /// <summary>対象のPCの名前。"self" はこのPC。</summary>
    public static string TargetNames(IEnumerable<string> ids, IEnumerable<PcInfo> pcs) =>
        string.Join("、", ids.Select(id => id == "self" ? "このPC" : pcs.FirstOrDefault(p => p.Id == id)?.Name ?? id));

    /// <summary>一覧・トレイ・タスクに出す、予約の1行。</summary>
    public static string Describe(Reservation r, IEnumerable<PcInfo> pcs, DateTime now) =>
        r.Action == ActionKind.On
            ? $"{When(r, now)} に {TargetNames(r.Targets, pcs)} の電源を入れる"
            : $"{When(r, now)} に {Verb(r.Action)}";
}
