using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

// Runs the host as its own process on a script, with its own config folder: the plugin keeps
// state in statics, so one process a scenario.
sealed class HostRun
{
    // Home is the portal the player opens; the others lie around it.
    public const string World = "portal Home 0 30 0\nportal Mill 120 31 -40\nportal Meadow 60 30 70\nportal Swamp 900 20 1500\nportal Mountain -2400 80 300\nplayer 2 30 1 90\nload xportal\nload compass\n";

    public string Dir { get; } = Directory.CreateTempSubdirectory("compass").FullName;
    public string Output { get; private set; } = "";

    public string Cfg => File.ReadAllText(Path.Combine(Dir, "com.quavatro.portalpicker.cfg"));
    public string StorePath => Path.Combine(Dir, "com.quavatro.portalpicker.json");

    public static HostRun Start(string script) => new HostRun().Run(script);

    public HostRun Run(string script)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
        start.ArgumentList.Add(Dir);
        using Process p = Process.Start(start)!;
        p.StandardInput.Write(script);
        p.StandardInput.Close();
        Output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return this;
    }

    // What each `show` printed for a canvas, in order: its header and the indented lines under it.
    public string[] Shows
    {
        get
        {
            string[] lines = Output.Split('\n');
            return lines.Select((l, i) => (l, i)).Where(x => x.l.StartsWith("== "))
                .Select(x => string.Join("\n", lines.Skip(x.i).Take(1).Concat(lines.Skip(x.i + 1).TakeWhile(l => l.StartsWith(" "))))).ToArray();
        }
    }

    // The lines of a show, trimmed.
    public static string[] Lines(string show) => show.Split('\n').Select(l => l.Trim()).Where(l => l != "").ToArray();
}
