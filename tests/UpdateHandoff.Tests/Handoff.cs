using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

// Runs the built UpdateHandoff.exe under mono, as the application stand-in does or directly.
internal static class Handoff
{
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    internal static readonly string Exe = Path.Combine(Root, "src/bin/Debug/net48/UpdateHandoff.exe");
    internal static readonly string Application = Path.Combine(Root, "stubs/App/bin/Debug/net10.0/App");

    // A fresh folder holding setup.exe: a copy of the installer stand-in, or the script given.
    internal static string Installer(string script = null)
    {
        string installer = Path.Combine(Directory.CreateTempSubdirectory().FullName, "setup.exe");
        File.Copy(Path.Combine(Root, "stubs/setup.exe"), installer);
        if (script != null)
        {
            File.WriteAllText(installer, "#!/bin/sh\n" + script + "\n");
        }
        return installer;
    }

    internal static string Marker(string installer)
    {
        return Path.Combine(Path.GetDirectoryName(installer), "install-1-" + Guid.NewGuid() + ".handoff");
    }

    internal static string Sha256(string file)
    {
        return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant();
    }

    internal static string Read(string installer, string suffix)
    {
        return File.ReadAllText(Directory.GetFiles(Path.GetDirectoryName(installer), "*.handoff" + suffix).Single());
    }

    internal static Process Start(string file, params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo(file, args);
        info.RedirectStandardOutput = true;
        info.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + info.Environment["PATH"];
        return Process.Start(info);
    }

    // A copy of sleep: a live process with a known path that never answers .ready.
    internal static Process Sleeper(string folder)
    {
        string path = Path.Combine(folder, "sleeper");
        if (!File.Exists(path))
        {
            File.Copy("/bin/sleep", path);
        }
        return Process.Start(path, "60");
    }

    // Runs the handoff directly; it must end by itself, so no dialog waits.
    internal static int Mono(params string[] args)
    {
        using (Process handoff = Start("mono", new[] { Exe }.Concat(args).ToArray()))
        {
            Assert.True(handoff.WaitForExit(60000), "the handoff did not end");
            return handoff.ExitCode;
        }
    }

    // Hands the installer over through the application stand-in, answers each dialog with its key
    // and returns all that the application, the handoff and the programs it started printed.
    internal static string HandOver(string installer, string hash, params string[] keys)
    {
        Task<string> output = Start(Application, Exe, installer, hash).StandardOutput.ReadToEndAsync();
        foreach (string key in keys)
        {
            using (Process answer = Process.Start("timeout", new[] { "30", "sh", "-c",
                "w=$(xdotool search --sync --name zenlelia | head -n 1) && xdotool windowfocus --sync $w key $0" +
                " && while xdotool getwindowname $w >/dev/null 2>&1; do sleep 0.1; done", key }))
            {
                answer.WaitForExit();
                Assert.True(answer.ExitCode == 0, "no dialog to answer with " + key);
            }
        }
        Assert.True(output.Wait(60000), "the handoff did not end");
        return output.Result;
    }
}
