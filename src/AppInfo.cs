using System.Reflection;

namespace PcTimer;

/// <summary>アプリの名前と版。</summary>
public static class AppInfo
{
    public static string NameWithVersion
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
            return $"PCタイマー {v.Major}.{v.Minor}.{v.Build}";
        }
    }
}
