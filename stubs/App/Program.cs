// Stand-in for the desktop application (a host program, not rebuilt). Its apphost binary is "the
// application" that UpdateHandoff.exe waits for: it starts the handoff, answers .ready with
// .proceed and exits. Started with no arguments, as the failure dialog's Yes does, it only says so.
using System;
using System.Diagnostics;
using System.IO;

internal static class App
{
    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("the application started");
            return 0;
        }

        // Usage: App <path of UpdateHandoff.exe> <installer> <sha256>
        string installer = Path.GetFullPath(args[1]);
        string marker = Path.Combine(Path.GetDirectoryName(installer),
            "install-" + DateTime.UtcNow.Ticks + "-" + Guid.NewGuid() + ".handoff");
        ProcessStartInfo info = new ProcessStartInfo("mono");
        foreach (string argument in new string[] { Path.GetFullPath(args[0]), marker, installer,
            Environment.ProcessPath, Environment.ProcessId.ToString(), args[2] })
        {
            info.ArgumentList.Add(argument);
        }

        using (Process handoff = Process.Start(info))
        {
            while (!File.Exists(marker + ".ready"))
            {
                if (handoff.WaitForExit(100))
                {
                    string result = File.Exists(marker + ".result") ? File.ReadAllText(marker + ".result") : "";
                    Console.WriteLine("the handoff ended before it was ready (exit " + handoff.ExitCode + "): " + result);
                    return 1;
                }
            }
        }
        File.WriteAllText(marker + ".proceed", "");
        Console.WriteLine("the application handed its update over and closes");
        return 0;
    }
}
