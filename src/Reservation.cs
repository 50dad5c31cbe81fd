using System.Text.Json.Serialization;

namespace PcTimer;

/// <summary>予約ひとつ。Windows のタスクと同じ Id で結びつく。</summary>
public sealed class Reservation
{
    public string Id { get; set; } = "";
    public ActionKind Action { get; set; }
    /// <summary>対象のPC。"self" はこのPC。</summary>
    public List<string> Targets { get; set; } = new();
    public RepeatKind Repeat { get; set; }
    public DateTime At { get; set; }
    public List<DayOfWeek> Days { get; set; } = new();
    /// <summary>毎月の日（1〜28）。0 は月末。</summary>
    public int MonthDay { get; set; } = 1;
    public bool Enabled { get; set; } = true;

    /// <summary>このPCの電源を入れる予約か。</summary>
    [JsonIgnore]
    public bool IncludesSelf => Action == ActionKind.On && Targets.Contains("self");

    /// <summary>
    /// now より後の次の実行。止めている予約でも返す（一覧には止めたものも出すため）。
    /// </summary>
    public DateTime? Next(DateTime now)
    {
        var time = At.TimeOfDay;
        switch (Repeat)
        {
            case RepeatKind.Once:
                return At > now ? At : null;
            case RepeatKind.Daily:
                var today = now.Date + time;
                return today > now ? today : today.AddDays(1);
            case RepeatKind.Weekly:
                // Eight days, so today's day still counts next week once today's time has passed.
                for (var i = 0; i < 8; i++)
                {
                    var t = now.Date.AddDays(i) + time;
                    if (t > now && Days.Contains(t.DayOfWeek)) return t;
                }
                return null;
            default:
                for (var i = 0; i < 2; i++)
                {
                    var month = new DateTime(now.Year, now.Month, 1).AddMonths(i);
                    var day = MonthDay == 0 ? DateTime.DaysInMonth(month.Year, month.Month) : MonthDay;
                    var t = month.AddDays(day - 1) + time;
                    if (t > now) return t;
                }
                return null;
        }
    }
}
