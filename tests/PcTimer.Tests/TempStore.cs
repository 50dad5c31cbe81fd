/*
 * Gives each test its own fresh temporary folder and points the static Store.Folder at its data
 * subfolder, which is why parallel test runs are disabled.
 */
using System.IO;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PcTimer.Tests;

/// <summary>テストごとに、空の一時フォルダをデータの置き場にする。</summary>
public abstract class TempStore : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("pctimer").FullName;

    protected TempStore() => Store.Folder = Path.Combine(Dir, "data");

    public virtual void Dispose()
    {
        // Errors while deleting are swallowed, so cleanup never fails a test.
        try { Directory.Delete(Dir, true); } catch { }
    }
}
