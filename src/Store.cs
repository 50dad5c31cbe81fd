using System.IO;
using System.Text.Json;

namespace PcTimer;

/// <summary>
/// 設定・予約・PCの一覧を、ユーザーのアプリデータの下に JSON で置く。
/// 無いファイルや読めないファイルは、最初の状態として扱う。
/// </summary>
public static class Store
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    // The discovery thread saves PCs and writes the log while the window saves settings.
    private static readonly object Gate = new();

    public static string Folder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PcTimer");

    public static Settings LoadSettings() => Load<Settings>("settings.json");
    public static void SaveSettings(Settings s) => Save("settings.json", s);
    public static List<Reservation> LoadReservations() => Load<List<Reservation>>("reservations.json");
    public static void SaveReservations(List<Reservation> list) => Save("reservations.json", list);
    public static List<PcInfo> LoadPcs() => Load<List<PcInfo>>("pcs.json");
    public static void SavePcs(List<PcInfo> list) => Save("pcs.json", list);

    /// <summary>日時をつけて、ログに1行足す。</summary>
    public static void Log(string message)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, "log.txt"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
            catch { }
        }
    }

    private static T Load<T>(string name) where T : new()
    {
        lock (Gate)
        {
            try { return JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(Folder, name)), Options) ?? new T(); }
            catch { return new T(); }
        }
    }

    private static void Save<T>(string name, T value)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Folder);
            // Written whole to a temporary file first, so a crash mid-write leaves the old file.
            var path = Path.Combine(Folder, name);
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, Options));
            File.Move(path + ".tmp", path, true);
        }
    }
}
