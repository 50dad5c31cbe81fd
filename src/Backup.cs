using System.Diagnostics;
using System.IO;

namespace PcTimer;

/// <summary>切る前のバックアップ。git のフォルダは変更を記録し、コピー先があれば新しいものだけ写す。</summary>
public static class Backup
{
    /// <summary>folder とその下 depth 段までのうち、.git を持つフォルダ。読めないフォルダは飛ばす。</summary>
    public static IEnumerable<string> FindRepos(string folder, int depth)
    {
        if (Directory.Exists(Path.Combine(folder, ".git")) || File.Exists(Path.Combine(folder, ".git"))) yield return folder;
        if (depth <= 0) yield break;
        string[] subs;
        try { subs = Directory.GetDirectories(folder); }
        catch { yield break; }
        foreach (var sub in subs.Where(d => Path.GetFileName(d) != ".git"))
            foreach (var repo in FindRepos(sub, depth - 1)) yield return repo;
    }

    /// <summary>設定のフォルダをすべてバックアップし、前回のバックアップとして保存する。</summary>
    public static void Run(Settings s)
    {
        var done = 0;
        var failed = 0;
        foreach (var job in s.BackupJobs)
        {
            // Each job is tried on its own, so one unreachable drive does not stop the rest.
            try
            {
                if (s.BackupGit)
                    foreach (var repo in FindRepos(job.Source, 3)) Commit(repo);
                if (!string.IsNullOrWhiteSpace(job.Dest))
                {
                    var target = Path.Combine(job.Dest, Path.GetFileName(Path.TrimEndingDirectorySeparator(job.Source)));
                    var copied = Copy(job.Source, target);
                    Store.Log($"バックアップ {job.Source} → {target}：{copied}件コピー");
                }
                done++;
            }
            catch (Exception ex)
            {
                failed++;
                Store.Log($"バックアップできませんでした {job.Source}: {ex.Message}");
            }
        }
        s.LastBackup = $"{DateTime.Now:M月d日 HH:mm}　{done}件のフォルダ" + (failed > 0 ? $"（{failed}件は失敗）" : "");
        Store.SaveSettings(s);
    }

    private static void Commit(string repo)
    {
        Git(repo, "add", "-A");
        if (Git(repo, "status", "--porcelain").Trim().Length == 0) return;
        Git(repo, "commit", "-m", $"PCタイマーのバックアップ {DateTime.Now:yyyy-MM-dd HH:mm}");
        Store.Log("バックアップ git commit " + repo);
    }

    private static string Git(string repo, params string[] args)
    {
        var info = new ProcessStartInfo("git") { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add("-C");
        info.ArgumentList.Add(repo);
        foreach (var a in args) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        var output = p.StandardOutput.ReadToEnd();
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"git {string.Join(' ', args)}: {error.Trim()}");
        return output;
    }

    /// <summary>新しいか変わったファイルだけを写し、その数を返す。</summary>
    private static int Copy(string source, string target)
    {
        var count = 0;
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
        {
            var to = Path.Combine(target, Path.GetFileName(file));
            var from = new FileInfo(file);
            var old = new FileInfo(to);
            if (old.Exists && old.Length == from.Length && old.LastWriteTimeUtc >= from.LastWriteTimeUtc) continue;
            from.CopyTo(to, true);
            count++;
        }
        foreach (var dir in Directory.GetDirectories(source))
            count += Copy(dir, Path.Combine(target, Path.GetFileName(dir)));
        return count;
    }
}
