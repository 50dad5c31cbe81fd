using System.Diagnostics;

namespace PcTimer;

/// <summary>このPCの電源。Windows の shutdown.exe に任せる。</summary>
public static class Power
{
    public static void Off() => Shutdown("/s /t 0");

    public static void Restart() => Shutdown("/r /t 0");

    /// <summary>休んだ状態（休止状態）にする。予約のタスクがここから起こせる。</summary>
    public static void Hibernate() => Shutdown("/h");

    private static void Shutdown(string args)
    {
        Store.Log("shutdown " + args);
        Process.Start(new ProcessStartInfo("shutdown.exe", args) { CreateNoWindow = true, UseShellExecute = false })?.Dispose();
    }
}
