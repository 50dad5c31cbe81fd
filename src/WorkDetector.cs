/*
 * Decides whether work is still going on by finding watched processes in the current session and
 * by sampling CPU time, network byte counters, partial files in Downloads and the time since the
 * last input. Detect turns the chosen category keys and custom names from Settings into a set of
 * executable names and groups the matches into WorkApp entries. IsBusy then samples the Pids of
 * those entries. IsBusy and TransferRate each block the calling thread for about three seconds,
 * and TransferStatus checks Downloads only after its rate sample.
 */
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace PcTimer;

/// <summary>
/// 仕事用のアプリが動いているかを、送受信量か処理の重さで見る。
/// </summary>
public static class WorkDetector
{
    /// <summary>ファイルの送受信中とみなす速さ（B/秒）。</summary>
    public const double TransferThreshold = 200 * 1024;

    /// <summary>
    /// ユーザーが選ぶ単位。キー・表示名・対象の実行ファイル名を持つ。
    /// </summary>
    public sealed record Category(string Key, string Label, string[] Processes);

    public static readonly Category[] Categories =
    {
        new("claude", "Claude", new[] { "claude" }),
        new("powershell", "PowerShell", new[] { "powershell", "pwsh" }),
        new("terminal", "ターミナル", new[] { "WindowsTerminal", "cmd" }),
        new("vscode", "VS Code", new[] { "Code" }),
        new("office", "Excel・Word・PowerPoint", new[] { "EXCEL", "WINWORD", "POWERPNT" }),
    };

    /// <summary>
    /// This field must stay after Categories, because static fields initialize in text order and
    /// Categories would still be null here otherwise.
    /// </summary>
    public static readonly string[] DefaultKeys = Categories.Select(c => c.Key).ToArray();

    /// <summary>
    /// Names that share a label, such as powershell and pwsh, are merged into one WorkApp by
    /// Detect. Names not listed here keep their process name.
    /// </summary>
    private static readonly Dictionary<string, string> Friendly = new(StringComparer.OrdinalIgnoreCase)
    {
        ["claude"] = "Claude", ["powershell"] = "PowerShell", ["pwsh"] = "PowerShell",
        ["WindowsTerminal"] = "ターミナル", ["cmd"] = "コマンドプロンプト",
        ["Code"] = "VS Code", ["EXCEL"] = "Excel", ["WINWORD"] = "Word", ["POWERPNT"] = "PowerPoint",
    };

    /// <summary>.exe を外した実行ファイル名にする。大文字小文字は比べるときに無視する。</summary>
    public static string NormalizeName(string name)
    {
        var n = name.Trim();
        // For example, " Notepad.EXE " becomes Notepad.
        return n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n[..^4] : n;
    }

    /// <summary>今このセッションで動いているもの。プロセスの閲覧権が下りない行は飛ばす。</summary>
    public static List<WorkApp> Detect(Settings s)
    {
        var watch = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in Categories.Where(c => s.WorkApps.Contains(c.Key))) foreach (var p in c.Processes) watch.Add(p);
        foreach (var name in s.CustomApps) watch.Add(NormalizeName(name));
        // If nothing is chosen, no processes are enumerated.
        if (watch.Count == 0) return new();

        using var self = Process.GetCurrentProcess();
        var session = self.SessionId;
        var own = Environment.ProcessId;
        var map = new Dictionary<string, WorkApp>();
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // Skips this program and processes in other sessions. ProcessName has no .exe
                // suffix, which is why custom names are normalized.
                if (p.Id == own || p.SessionId != session || !watch.Contains(p.ProcessName)) continue;
                var label = Friendly.TryGetValue(p.ProcessName, out var f) ? f : p.ProcessName;
                if (!map.TryGetValue(label, out var app)) map[label] = app = new WorkApp { Label = label };
                app.Pids.Add(p.Id);
                // Window titles are collected only for the Office labels.
                if (label is "Excel" or "Word" or "PowerPoint" && !string.IsNullOrWhiteSpace(p.MainWindowTitle)) app.Titles.Add(p.MainWindowTitle);
            }
            catch { }
            finally { p.Dispose(); }
        }
        return map.Values.OrderBy(a => a.Label).ToList();
    }

    /// <summary>処理の重さで見る。3 秒間の CPU 時間の合計が 0.15 秒を超えたら忙しいとみなす。</summary>
    public static bool IsBusy(IEnumerable<WorkApp> apps)
    {
        var pids = apps.SelectMany(a => a.Pids).Distinct().ToList();
        TimeSpan Total()
        {
            var t = TimeSpan.Zero;
            foreach (var pid in pids)
            {
                try { using var p = Process.GetProcessById(pid); t += p.TotalProcessorTime; }
                catch { }
            }
            return t;
        }
        var before = Total();
        Thread.Sleep(3000);
        // Example: totals of 10.00 s before and 10.20 s after differ by 0.20 s, which is above
        // 0.15 s, so the apps count as busy. A process that exits between the samples is missing
        // from the second total.
        return Total() - before > TimeSpan.FromMilliseconds(150);
    }

    /// <summary>送受信の速さ（B/秒）。ループバックを除き、3 秒間で測る。</summary>
    public static double TransferRate()
    {
        long Total()
        {
            long sum = 0;
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback) continue;
                    var st = nic.GetIPStatistics();
                    sum += st.BytesReceived + st.BytesSent;
                }
                catch { }
            }
            return sum;
        }
        var before = Total();
        Thread.Sleep(3000);
        // Counters that drop between samples are clamped to zero. Example: 900 KB more bytes in
        // three seconds gives 300 KB/s, which is above TransferThreshold.
        return Math.Max(0, Total() - before) / 3.0;
    }

    /// <summary>ダウンロードフォルダーに、2 分以内に書き込まれた途中のファイルがあるか。</summary>
    public static bool HasActiveDownload()
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (!Directory.Exists(dir)) return false;
            var limit = DateTime.Now.AddMinutes(-2);
            // Only files directly inside Downloads are checked, and any error counts as no
            // download.
            return Directory.EnumerateFiles(dir).Any(f =>
                PartialExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)
                && File.GetLastWriteTime(f) > limit);
        }
        catch { return false; }
    }

    private static readonly string[] PartialExtensions = { ".crdownload", ".part", ".partial", ".download", ".opdownload" };

    /// <summary>送受信かダウンロードが動いていればその説明を返す。無ければ null。</summary>
    public static string? TransferStatus()
    {
        var rate = TransferRate();
        // Rates of 1 MB/s or more are shown in MB with one decimal, e.g. 1.5 MB, and lower rates
        // in whole KB. The Downloads check runs only when the rate is below the threshold.
        if (rate >= TransferThreshold)
            return "ファイルの送受信中（" + (rate >= 1024 * 1024 ? $"{rate / 1024 / 1024:0.0} MB" : $"{rate / 1024:0} KB") + "/秒）";
        if (HasActiveDownload()) return "ダウンロードの途中";
        return null;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    public static TimeSpan IdleTime()
    {
        var li = new LastInputInfo { cbSize = (uint)Marshal.SizeOf<LastInputInfo>() };
        // If the call fails, the idle time is zero, so SomeoneIsHere treats the user as present.
        if (!GetLastInputInfo(ref li)) return TimeSpan.Zero;
        // Both tick values are 32-bit and wrap around. Subtracting unchecked and reading the
        // result as unsigned keeps the difference correct: for example, dwTime 4,294,966,296
        // (−1000 as int) and TickCount 500 give 1,500 ms.
        var elapsed = unchecked(Environment.TickCount - (int)li.dwTime);
        return TimeSpan.FromMilliseconds(unchecked((uint)elapsed));
    }

    /// <summary>最後の入力から IdleMinutes（最低 1 分）たっていなければ、人がいるとみなす。</summary>
    public static bool SomeoneIsHere(Settings s) => IdleTime() < TimeSpan.FromMinutes(Math.Max(1, s.IdleMinutes));
}
