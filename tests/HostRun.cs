using System;
using System.Diagnostics;
using System.IO;

// Runs the host as its own process on a script, with its own config folder: the plugin keeps
// state in statics, so one process a scenario.
sealed class HostRun
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("compass").FullName;
    public string Output { get; private set; } = "";

    public string Cfg => File.ReadAllText(Path.Combine(Dir, "com.quavatro.portalpicker.cfg"));
    public string StorePath => Path.Combine(Dir, "com.quavatro.portalpicker.json");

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

    // The output of the last `show` in the script.
    public string LastShow => Output.Substring(Math.Max(0, Output.LastIndexOf("== ", StringComparison.Ordinal)));
}
