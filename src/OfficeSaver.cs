/*
 * Finds the Excel, Word and PowerPoint instances already running through COM and walks their open
 * workbooks, documents and presentations, one application after another. Each passes every file to
 * a callback along with a saver closure that writes that file when invoked. ListUnsaved only
 * collects names from the callback, while SaveAll invokes each saver with a timestamped folder and
 * the overwrite flag. Both run their Office work inside RunSta on a new STA thread with a time
 * limit, and Try turns a failure on one file into a failed SavedFile entry.
 */
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;

namespace PcTimer;

/// <summary>
/// いま開いている Excel、Word、PowerPoint を、止める前に保存する。
///
/// 端から順に見ていく。
/// 保存していないものはそれだけを書き込み、保存済みのものはそのままにする。
///
/// 上書きするものは上書きで、そうでないものは日時の名前のフォルダへコピーを保存する。
/// Word だけは、コピーを保存すると開いているものがそのコピーに切り替わる。
/// </summary>
public static class OfficeSaver
{
    [DllImport("ole32.dll")]
    private static extern int CLSIDFromProgID(
        [MarshalAs(UnmanagedType.LPWStr)] string progId, out Guid clsid);

    [DllImport("oleaut32.dll", PreserveSig = false)]
    private static extern void GetActiveObject(
        ref Guid clsid, IntPtr reserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object obj);

    /// <summary>自動保存するフォルダ。わかりやすい日本語の名前にしている。</summary>
    public static string BaseFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "PCタイマーの自動保存");

    /// <summary>動いているOfficeを取る。無ければnull。</summary>
    private static object? Active(string progId)
    {
        // Any nonzero HRESULT, such as a ProgID that is not registered, returns null before any
        // lookup of a running object.
        if (CLSIDFromProgID(progId, out var clsid) != 0) return null;
        // With PreserveSig false, a failing HRESULT becomes an exception, which here means no
        // running instance, so it maps to null.
        try { GetActiveObject(ref clsid, IntPtr.Zero, out var obj); return obj; }
        catch { return null; }   // 開いていなければ動いていない
    }

    /// <summary>Officeの操作はSTA以外で触ると固まる。専用のスレッドで、時間まで締めて動かす。</summary>
    private static T RunSta<T>(Func<T> work, T onTimeout, int timeoutMs)
    {
        // The result starts as the fallback, so if work throws, the error is logged and onTimeout
        // is still returned.
        var result = onTimeout;
        // This is a background thread so that a hung Office call left behind after a timeout does
        // not keep the process alive.
        var t = new Thread(() =>
        {
            try { result = work(); }
            catch (Exception ex) { Store.Log("Officeの操作エラー: " + ex.Message); }
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // On timeout the thread is abandoned, not stopped, and any result it produces later is
        // discarded.
        if (!t.Join(timeoutMs))
        {
            Store.Log("Officeが応答しないため、待つのをやめました");
            return onTimeout;
        }
        return result;
    }

    /// <summary>いま開いているOfficeの、保存していないファイルの名前。警告で見せる。</summary>
    public static List<string> ListUnsaved() => RunSta(() =>
    {
        var names = new List<string>();
        // The hasPath flag and the saver are ignored, so this only gathers the labels of unsaved
        // files.
        Each((app, name, _, _) => names.Add(app + "：" + name + "（保存していません）"),
             onlyUnsaved: true);
        return names;
    }, new List<string>(), timeoutMs: 8000);

    /// <summary>切る前に保存する。上書きするものは上書き、そうでないものはフォルダへ。</summary>
    public static SaveReport SaveAll(bool overwrite)
    {
        // The folder name has minute precision, so two calls in the same minute share one folder,
        // and Unique keeps the file names apart.
        var folder = Path.Combine(BaseFolder, DateTime.Now.ToString("yyyy-MM-dd_HHmm"));
        var report = new SaveReport { At = DateTime.Now, Folder = folder };
        // On a timeout, the report holds one failure entry instead of an empty list, so a hang
        // does not read as nothing to save.
        report.Files = RunSta(() =>
        {
            var done = new List<SavedFile>();
            Each((app, name, hasPath, save) => done.Add(save(folder, overwrite)),
                 onlyUnsaved: true);
            return done;
        }, new List<SavedFile>
        {
            new() { App = "Office", Name = "（応答がありません）",
                    Result = "保存できませんでした", Ok = false }
        }, timeoutMs: 60000);
        foreach (var f in report.Files)
            Store.Log($"自動保存 {f.App} {f.Name} → {f.Result} {f.Path}");
        return report;
    }

    private delegate SavedFile Saver(string folder, bool overwrite);

    /// <summary>
    /// In both callers, visit invokes the saver right away, still on the STA thread and inside the
    /// loop that holds the COM object.
    /// </summary>
    private static void Each(Action<string, string, bool, Saver> visit, bool onlyUnsaved)
    {
        dynamic? excel = Active("Excel.Application");
        if (excel != null)
        {
            foreach (dynamic wb in (IEnumerable)excel.Workbooks)
            {
                if (onlyUnsaved && (bool)wb.Saved) continue;
                string name = wb.Name;
                string path = wb.Path;
                visit("Excel", name, path.Length > 0, (folder, over) => Try("Excel", name, () =>
                {
                    // Only a file that has a path is overwritten. A never-saved file has an empty
                    // Path and goes to the folder with its extension added.
                    if (over && path.Length > 0) { wb.Save(); return (wb.FullName, "上書き保存"); }
                    var target = Unique(folder, path.Length > 0 ? name : name + ".xlsx");
                    // SaveCopyAs leaves the open workbook bound to its original file.
                    wb.SaveCopyAs(target);
                    return (target, path.Length > 0 ? "コピーを保存（元はそのまま）" : "新しいファイルとして保存");
                }));
            }
        }

        dynamic? word = Active("Word.Application");
        if (word != null)
        {
            foreach (dynamic doc in (IEnumerable)word.Documents)
            {
                if (onlyUnsaved && (bool)doc.Saved) continue;
                string name = doc.Name;
                string path = doc.Path;
                visit("Word", name, path.Length > 0, (folder, over) => Try("Word", name, () =>
                {
                    if (over && path.Length > 0) { doc.Save(); return (doc.FullName, "上書き保存"); }
                    var target = Unique(folder, path.Length > 0 ? name : name + ".docx");
                    int alerts = word.DisplayAlerts;
                    // Alerts are turned off so that SaveAs2 does not stop on a dialog, and the
                    // finally block restores them even if the save throws.
                    word.DisplayAlerts = 0;
                    // SaveAs2 rebinds the open document to the target, unlike the Excel and
                    // PowerPoint copies.
                    try { doc.SaveAs2(target); }
                    finally { word.DisplayAlerts = alerts; }
                    return (target, path.Length > 0 ? "コピーを保存（元はそのまま。開いているのはコピー）" : "新しいファイルとして保存");
                }));
            }
        }

        dynamic? ppt = Active("PowerPoint.Application");
        if (ppt != null)
        {
            foreach (dynamic pres in (IEnumerable)ppt.Presentations)
            {
                // PowerPoint's Saved is read as an int, and any nonzero value counts as saved.
                if (onlyUnsaved && (int)pres.Saved != 0) continue;
                string name = pres.Name;
                string path = pres.Path;
                visit("PowerPoint", name, path.Length > 0, (folder, over) => Try("PowerPoint", name, () =>
                {
                    if (over && path.Length > 0) { pres.Save(); return (pres.FullName, "上書き保存"); }
                    var target = Unique(folder, path.Length > 0 ? name : name + ".pptx");
                    pres.SaveCopyAs(target);
                    return (target, path.Length > 0 ? "コピーを保存（元はそのまま）" : "新しいファイルとして保存");
                }));
            }
        }
    }

    /// <summary>
    /// Catching here lets one failed file become an entry without a path while the loop carries on
    /// with the rest.
    /// </summary>
    private static SavedFile Try(string app, string name, Func<(string path, string result)> save)
    {
        try
        {
            var (path, result) = save();
            return new SavedFile { App = app, Name = name, Path = path, Result = result, Ok = true };
        }
        catch (Exception ex)
        {
            Store.Log($"保存できませんでした {app} {name}: {ex.Message}");
            return new SavedFile { App = app, Name = name, Result = "保存できませんでした（入力の途中かもしれません）", Ok = false };
        }
    }

    /// <summary>別名にするときは、同じ名前が無いところを探す。</summary>
    private static string Unique(string folder, string fileName)
    {
        Directory.CreateDirectory(folder);
        foreach (var c in Path.GetInvalidFileNameChars()) fileName = fileName.Replace(c, '_');
        var path = Path.Combine(folder, fileName);
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        // Numbering starts at 2: if report.xlsx exists it tries "report (2).xlsx", then "(3)",
        // until a free name is found.
        for (int i = 2; File.Exists(path); i++) path = Path.Combine(folder, $"{stem} ({i}){ext}");
        return path;
    }
}
