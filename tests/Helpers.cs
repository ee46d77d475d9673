using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The jobs share the machine's event log, registry, services and working folder: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Helpers
{
    // Calls a job that opens a dialog; the first form that shows is handed to answer, which must
    // close it. A WinForms timer on this thread finds it inside the dialog's own message loop. A
    // failing answer closes the form and fails the test once the job has returned.
    public static void Answer(Action job, Action<Form> answer)
    {
        Exception failure = null;
        using (var timer = new Timer { Interval = 100 })
        {
            timer.Tick += delegate
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Visible);
                if (form == null)
                    return;
                timer.Stop();
                try { answer(form); }
                catch (Exception error) { failure = error; form.Close(); }
            };
            timer.Start();
            job();
        }
        if (failure != null)
            throw failure;
    }

    // Calls a job that shows one message box, closes it, and returns its text and icon.
    public static Tuple<string, string> MessageBoxOf(Action job)
    {
        Tuple<string, string> shown = null;
        Answer(job, box =>
        {
            shown = Tuple.Create((string)Field(box, "msgbox_text"), Field(box, "alert_type").ToString());
            box.Close();
        });
        return shown;
    }

    static object Field(Form box, string name)
    {
        return box.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
    }

    public static Button ButtonOf(Form form, string text)
    {
        return form.Controls.OfType<Button>().Single(button => button.Text == text);
    }

    public static string[] EventLogMessagesSince(DateTime start)
    {
        using (var log = new EventLog("Application"))
            return log.Entries.Cast<EventLogEntry>().Where(entry => entry.TimeWritten >= start.AddSeconds(-1))
                .Select(entry => entry.Message).ToArray();
    }

    // Runs a job in a new, empty working folder, where the Windows paths that the code names are
    // literal file and folder names.
    public static string InWorkingFolder(Action<string> job)
    {
        string previous = Environment.CurrentDirectory;
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        Environment.CurrentDirectory = folder;
        try { job(folder); }
        finally { Environment.CurrentDirectory = previous; }
        return folder;
    }

    public static string StandInState(string name)
    {
        return Path.Combine(Environment.GetEnvironmentVariable("STANDIN_STATE"), name);
    }

    public static void Run(string program, string arguments)
    {
        using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
            process.WaitForExit();
    }
}
