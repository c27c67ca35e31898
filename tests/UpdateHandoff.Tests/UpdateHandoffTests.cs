/*
 * These tests run the update handoff program through the Handoff helper and check what it leaves
 * next to the marker. ".result" holds the final status line and ".log" the steps taken. ".ready"
 * and ".proceed" let a test hold the handoff at one point. Covered cases are a normal update with
 * a matching SHA-256, refused arguments, failures before and after the application hands over, and
 * several running instances. Handoff.Mono returns 2 for refused arguments and 1 for a reported
 * failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class UpdateHandoffTests
{
    [Fact]
    public void HandsAnUpdateOver()
    {
        string installer = Handoff.Installer();
        string output = Handoff.HandOver(installer, Handoff.Sha256(installer));
        Assert.Contains("setup.exe /S --updated", output);
        Assert.Equal("installer-exit code=0", Handoff.Read(installer, ".result"));
        // The anchors \A and \z make the log match these four lines exactly and in this order, so
        // any extra or missing step fails the test.
        Assert.Matches(@"\Awaiting-for-application pid=\d+\nstarting-installer\ninstaller-started pid=\d+\ninstaller-exit code=0\n\z",
            Handoff.Read(installer, ".log"));
    }

    [Fact]
    public void RefusesBadArguments()
    {
        string installer = Handoff.Installer();
        string marker = Handoff.Marker(installer);
        string pid = Environment.ProcessId.ToString();
        string hash = Handoff.Sha256(installer);
        // Each case breaks one thing: the hash is missing, the pid is 0, the application is "App",
        // the marker has another extension, the hash is uppercase, or the marker belongs to an
        // installer in the temp root.
        string[][] cases =
        {
            new[] { marker, installer, Handoff.Application, pid },
            new[] { marker, installer, Handoff.Application, "0", hash },
            new[] { marker, installer, "App", pid, hash },
            new[] { Path.ChangeExtension(marker, ".marker"), installer, Handoff.Application, pid, hash },
            new[] { marker, installer, Handoff.Application, pid, hash.ToUpperInvariant() },
            new[] { Handoff.Marker(Path.GetTempPath() + "setup.exe"), installer, Handoff.Application, pid, hash },
        };
        foreach (string[] args in cases)
        {
            Assert.Equal(2, Handoff.Mono(args));
        }
        // Refused runs must write nothing, so the installer's directory still holds only the
        // installer.
        Assert.Equal(new[] { installer }, Directory.GetFiles(Path.GetDirectoryName(installer)));
    }

    [Fact]
    public void FailsBeforeTheApplicationHandsOver()
    {
        string installer = Handoff.Installer();
        using (Process application = Handoff.Sleeper(Path.GetDirectoryName(installer)))
        {
            string path = application.StartInfo.FileName;
            // The calls are ordered so each one gets past the previous check: first a wrong
            // application path, then a missing installer, then all valid inputs with nothing
            // confirming the exit.
            Assert.Equal("无法确认正在运行的鸣达 AI 安装路径。", Refused(installer, Handoff.Exe, application.Id));
            Assert.Equal("找不到已下载的安装包。", Refused(installer + ".missing", path, application.Id));
            Assert.Equal("未收到应用退出确认。", Refused(installer, path, application.Id));
            application.Kill();
        }
    }

    private static string Refused(string installer, string application, int pid)
    {
        string marker = Handoff.Marker(installer);
        Assert.Equal(1, Handoff.Mono(marker, installer, application, pid.ToString(), new string('0', 64)));
        string result = File.ReadAllText(marker + ".result");
        // The log's last line repeats the .result message after "failed: ".
        Assert.EndsWith("failed: " + result + "\n", File.ReadAllText(marker + ".log"));
        return result;
    }

    [Fact]
    public void FailsAfterTheApplicationClosedWithADialog()
    {
        string installer = Handoff.Installer();
        // The hash doesn't match the installer, so the run ends with the checksum message instead
        // of starting setup.
        Handoff.HandOver(installer, new string('0', 64), "Escape");
        Assert.Equal("安装包校验失败，请重新下载。", Handoff.Read(installer, ".result"));

        // This installer script exits with code 3. The handoff output still reports that the
        // application closed, and .result carries the code.
        installer = Handoff.Installer("exit 3");
        Assert.Equal("the application handed its update over and closes\n",
            Handoff.HandOver(installer, Handoff.Sha256(installer), "Escape"));
        Assert.Equal("安装程序退出，错误码 3。", Handoff.Read(installer, ".result"));
    }

    [Fact]
    public void YesStartsTheApplicationAgain()
    {
        string installer = Handoff.Installer("exit 3");
        // The "y" reply leads the handoff to start the application again.
        Assert.Contains("the application started", Handoff.HandOver(installer, Handoff.Sha256(installer), "y"));
    }

    [Fact]
    public void NoShowsTheCheckedInstallerInExplorer()
    {
        string installer = Handoff.Installer("exit 3");
        Assert.Contains("explorer.exe /select," + installer, Handoff.HandOver(installer, Handoff.Sha256(installer), "Return"));

        // The installer changes itself after the hash check: a warning comes instead of Explorer.
        installer = Handoff.Installer("echo changed >> \"$0\"; exit 3");
        Assert.DoesNotContain("explorer.exe", Handoff.HandOver(installer, Handoff.Sha256(installer), "Return", "Return"));
    }

    [Fact]
    public void WaitsForEveryInstanceOfTheApplication()
    {
        string installer = Handoff.Installer();
        string marker = Handoff.Marker(installer);
        using (Process first = Handoff.Sleeper(Path.GetDirectoryName(installer)))
        using (Process second = Handoff.Sleeper(Path.GetDirectoryName(installer)))
        using (Process handoff = Handoff.Start("mono", Handoff.Exe, marker, installer,
            first.StartInfo.FileName, first.Id.ToString(), Handoff.Sha256(installer)))
        {
            // Polls until the handoff writes .ready, failing early if the process ends first.
            while (!File.Exists(marker + ".ready"))
            {
                Assert.False(handoff.WaitForExit(100), "the handoff ended");
            }
            // Creating .proceed releases the handoff. Killing only the first instance must not
            // start the installer while the second is alive, and the two-second sleep gives it
            // time to do so wrongly.
            File.WriteAllText(marker + ".proceed", "");
            first.Kill();
            Thread.Sleep(2000);
            Assert.DoesNotContain("starting-installer", File.ReadAllText(marker + ".log"));
            second.Kill();
            // Killing the second instance lets the installer run, and the whole handoff must
            // finish within 30 seconds.
            Assert.True(handoff.WaitForExit(30000), "the handoff did not end");
            Assert.Equal("installer-exit code=0", File.ReadAllText(marker + ".result"));
        }
    }
}
