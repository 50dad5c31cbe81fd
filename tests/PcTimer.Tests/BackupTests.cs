/*
 * Tests for Backup run against real git repositories built in the per-test temporary folder. A
 * helper shells out to the git executable and fails the test on any nonzero exit. One test checks
 * that the repository search reaches a repo three levels down only when the depth allows it, and
 * copes with a missing root. The other runs a backup with one missing source and one real project,
 * then checks the new commit, the copied files, the summary text and the saved settings.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PcTimer.Tests;

public class BackupTests : TempStore
{
    /// <summary>
    /// Passes -C first so git acts on repo whatever the working directory is, and returns
    /// everything git wrote to standard output.
    /// </summary>
    private static string Git(string repo, params string[] args)
    {
        var info = new ProcessStartInfo("git") { RedirectStandardOutput = true };
        foreach (var a in new[] { "-C", repo }.Concat(args)) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        // Output is read to the end before waiting, so a full output pipe cannot stall the child
        // process.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return output;
    }

    [Fact]
    public void FindReposLooksDownToTheDepth()
    {
        var repo = Path.Combine(Dir, "a", "b", "c");
        Directory.CreateDirectory(repo);
        Git(repo, "init", "-q");

        // The repo sits three folders below Dir (a, b, c), so a depth of 3 finds it and a depth of
        // 2 does not.
        Assert.Equal(new[] { repo }, Backup.FindRepos(Dir, 3));
        Assert.Empty(Backup.FindRepos(Dir, 2));
        Assert.Empty(Backup.FindRepos(Path.Combine(Dir, "missing"), 3));
    }

    [Fact]
    public void RunCommitsAndCopiesChangesAndKeepsGoingPastAFailure()
    {
        var project = Path.Combine(Dir, "project");
        var nas = Path.Combine(Dir, "nas");
        Directory.CreateDirectory(project);
        Git(project, "init", "-q");
        Git(project, "config", "user.name", "test");
        Git(project, "config", "user.email", "test@example.com");
        File.WriteAllText(Path.Combine(project, "a.txt"), "first");
        Git(project, "add", "-A");
        Git(project, "commit", "-q", "-m", "first");
        Directory.CreateDirectory(Path.Combine(nas, "project"));
        File.WriteAllText(Path.Combine(nas, "project", "a.txt"), "first");
        // The copy already on the destination holds the committed text but is dated an hour back,
        // so the project's later edit is the newer file.
        File.SetLastWriteTimeUtc(Path.Combine(nas, "project", "a.txt"), DateTime.UtcNow.AddHours(-1));

        File.WriteAllText(Path.Combine(project, "a.txt"), "second");
        File.WriteAllText(Path.Combine(project, "b.txt"), "new");
        // The first job points at a folder that does not exist and must fail without stopping the
        // second job from running.
        var s = new Settings
        {
            BackupEnabled = true, BackupGit = true,
            BackupJobs = { new() { Source = Path.Combine(Dir, "missing"), Dest = nas }, new() { Source = project, Dest = nas } },
        };

        Backup.Run(s);

        // Two commits are expected: the one made by hand, plus one that Run adds for the
        // uncommitted edit and the new file.
        Assert.Equal(2, Git(project, "log", "--oneline").Trim().Split('\n').Length);
        Assert.Equal("", Git(project, "status", "--porcelain"));
        Assert.Equal("second", File.ReadAllText(Path.Combine(nas, "project", "a.txt")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(nas, "project", "b.txt")));
        // The summary must count one folder done and one failed.
        Assert.Contains("1件のフォルダ（1件は失敗）", s.LastBackup);
        Assert.Equal(s.LastBackup, Store.LoadSettings().LastBackup);
    }
}
