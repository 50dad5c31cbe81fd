/*
 * Turns a Reservation into a Windows Task Scheduler job by building a task XML document and
 * passing it to schtasks.exe. The same derived task name is later used to delete the job or to
 * enable and disable it. Register writes the XML from BuildXml to a temporary file, then runs
 * schtasks /Create with /F so that a task with the same name is replaced, and removes the file
 * afterwards. Every schtasks call goes through Run, which captures both output streams, logs
 * non-zero exit codes and returns the code with the text. The task it creates starts this same
 * executable with --run and the reservation id.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Security;
using System.Text;

namespace PcTimer;

/// <summary>
/// 予約を Windows のタスクにする。
/// <para>使うのは schtasks の Create・Delete・Change だけ。</para>
/// </summary>
public static class Scheduler
{
    /// <summary>
    /// Every task created here is named with this prefix followed by the reservation id.
    /// </summary>
    public const string Prefix = "PCTimer_";

    public static string TaskName(string id) => Prefix + id;

    public static void Register(Reservation r)
    {
        var xmlPath = Path.Combine(Path.GetTempPath(), TaskName(r.Id) + ".xml");
        // Encoding.Unicode writes UTF-16, which matches the encoding declared in the XML header
        // that BuildXml produces.
        File.WriteAllText(xmlPath, BuildXml(r), Encoding.Unicode);
        try
        {
            var (code, output) = Run("schtasks.exe", $"/Create /TN \"{TaskName(r.Id)}\" /XML \"{xmlPath}\" /F");
            // A failure reaches the caller as an exception that carries schtasks' combined error
            // and output text; the finally block still removes the temporary file.
            if (code != 0) throw new InvalidOperationException(output.Trim());
        }
        finally
        {
            // Errors while deleting are swallowed so that a cleanup problem does not replace the
            // outcome of the /Create call.
            try { File.Delete(xmlPath); } catch { }
        }
    }

    /// <summary>
    /// The exit code is not checked here; a non-zero result only reaches the log through Run.
    /// </summary>
    public static void Delete(string id) => Run("schtasks.exe", $"/Delete /TN \"{TaskName(id)}\" /F");

    public static void SetEnabled(string id, bool enabled)
    {
        var (code, output) = Run("schtasks.exe", $"/Change /TN \"{TaskName(id)}\" {(enabled ? "/ENABLE" : "/DISABLE")}");
        if (code != 0) throw new InvalidOperationException(output.Trim());
    }

    /// <summary>起動以外の予約は 1 分前に走らせる。ただし 0 時 0 分台の最初の 1 分に当たるときはそのまま。</summary>
    private static DateTime TriggerTime(Reservation r, DateTime t) =>
        r.Action == ActionKind.On ? t : (t.TimeOfDay < TimeSpan.FromMinutes(1) ? t : t.AddMinutes(-1));

    /// <summary>
    /// The stamp has no time-zone suffix, so Task Scheduler reads the boundary as local time.
    /// </summary>
    private static string Stamp(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);

    private static string BuildXml(Reservation r)
    {
        var now = DateTime.Now;

        string schedule;
        if (r.Repeat == RepeatKind.Once)
        {
            var trigger = TriggerTime(r, r.At);
            // A one-time trigger that is already past is moved to five seconds from now. This
            // includes a trigger that TriggerTime pulled one minute earlier.
            if (trigger <= now) trigger = now.AddSeconds(5);
            schedule = $"<TimeTrigger><StartBoundary>{Stamp(trigger)}</StartBoundary><Enabled>true</Enabled></TimeTrigger>";
        }
        else
        {
            // Recurring tasks start from today's date at the reservation's time of day, even if
            // that moment has passed. For example, an Off reservation at 22:30 gets a start
            // boundary of today at 22:29.
            var startDate = TriggerTime(r, now.Date.Add(r.At.TimeOfDay));

            // Weekly uses each entry of Days as an element name, so its string form must match the
            // Task Scheduler day elements. Monthly uses MonthDay, where 0 means the last day, and
            // lists all twelve months.
            string kind = r.Repeat switch
            {
                RepeatKind.Daily => "<ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay>",
                RepeatKind.Weekly => "<ScheduleByWeek><DaysOfWeek>" +
                    string.Concat(r.Days.ConvertAll(d => $"<{d} />")) + "</DaysOfWeek><WeeksInterval>1</WeeksInterval></ScheduleByWeek>",
                _ => "<ScheduleByMonth><DaysOfMonth><Day>" +
                    (r.MonthDay != 0 ? r.MonthDay.ToString() : "Last") + "</Day></DaysOfMonth><Months><January /><February /><March /><April /><May /><June /><July /><August /><September /><October /><November /><December /></Months></ScheduleByMonth>",
            };
            schedule = $"<CalendarTrigger><StartBoundary>{Stamp(startDate)}</StartBoundary><Enabled>true</Enabled>{kind}</CalendarTrigger>";
        }

        // Outside values are XML-escaped before they are inserted. The schedule fragment is not
        // escaped, because it is markup built here.
        var exe = SecurityElement.Escape(Environment.ProcessPath ?? "PcTimer.exe");
        var user = SecurityElement.Escape(WindowsIdentity.GetCurrent().Name);
        // Only On reservations ask Windows to wake the computer.
        var wake = r.Action == ActionKind.On ? "true" : "false";
        var desc = SecurityElement.Escape(Text.Describe(r, Store.LoadPcs(), now));

        // The $$ raw string keeps single braces literal, so only the doubled braces are
        // interpolated.
        return $$"""
<?xml version="1.0" encoding="UTF-16"?>
<Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
  <RegistrationInfo>
    <Author>PCタイマー</Author>
    <Description>{{desc}}</Description>
  </RegistrationInfo>
  <Triggers>
    {{schedule}}
  </Triggers>
  <Principals>
    <Principal id="Author">
      <UserId>{{user}}</UserId>
      <LogonType>InteractiveToken</LogonType>
      <RunLevel>LeastPrivilege</RunLevel>
    </Principal>
  </Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <AllowHardTerminate>true</AllowHardTerminate>
    <StartWhenAvailable>false</StartWhenAvailable>
    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>
    <IdleSettings>
      <StopOnIdleEnd>false</StopOnIdleEnd>
      <RestartOnIdle>false</RestartOnIdle>
    </IdleSettings>
    <AllowStartOnDemand>true</AllowStartOnDemand>
    <Enabled>{{(r.Enabled ? "true" : "false")}}</Enabled>
    <Hidden>false</Hidden>
    <RunOnlyIfIdle>false</RunOnlyIfIdle>
    <WakeToRun>{{wake}}</WakeToRun>
    <ExecutionTimeLimit>PT4H</ExecutionTimeLimit>
    <Priority>7</Priority>
  </Settings>
  <Actions Context="Author">
    <Exec>
      <Command>{{exe}}</Command>
      <Arguments>--run {{r.Id}}</Arguments>
    </Exec>
  </Actions>
</Task>
""";
    }

    private static (int, string) Run(string file, string args)
    {
        // Both streams are decoded with the current culture's OEM code page, which console tools
        // such as schtasks write in.
        var encoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
        using var p = Process.Start(new ProcessStartInfo(file, args)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = encoding,
            StandardErrorEncoding = encoding
        })!;
        var output = p.StandardOutput.ReadToEnd();
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) Store.Log($"{file} {args} -> {p.ExitCode} {error}{output}");
        // Returns stderr followed by stdout; callers trim this text and put it into exception
        // messages.
        return (p.ExitCode, error + output);
    }
}
