/*
 * Acts as a separate helper that waits for a running application to hand over control, then runs a
 * downloaded installer silently and reports the outcome through files placed beside a marker path.
 * Main checks its five arguments, confirms the target process runs the expected executable, writes
 * a ".ready" marker and polls for a ".proceed" marker. It then waits for every instance of that
 * executable to exit, checks the installer's SHA-256 and runs it. Success or failure is recorded
 * in a log and a ".result" marker, and a dialog is shown only if the application had already quit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class UpdateHandoff
{
    /// <summary>
    /// Used for every path comparison, so paths that differ only in letter case count as the same
    /// path.
    /// </summary>
    private static readonly StringComparison PathComparison = StringComparison.OrdinalIgnoreCase;

    [STAThread]
    private static int Main(string[] args)
    {
        // Arguments in order: marker path, installer path, application executable, application
        // process id, and the installer's SHA-256 as 64 lowercase hex characters.
        int applicationProcessId;
        if (args.Length != 5 ||
            !int.TryParse(args[3], out applicationProcessId) ||
            applicationProcessId <= 0 ||
            !Path.IsPathRooted(args[0]) ||
            !Path.IsPathRooted(args[1]) ||
            !Path.IsPathRooted(args[2]) ||
            !Regex.IsMatch(Path.GetFileName(args[0]), @"\Ainstall-\d+-[a-f0-9-]{36}\.handoff\z") ||
            !Regex.IsMatch(args[4], @"\A[0-9a-f]{64}\z"))
        {
            // Exit code 2 means the arguments were rejected and no files were written.
            return 2;
        }

        string marker = args[0];
        string installer = args[1];
        string application = args[2];
        string expectedHash = args[4];

        // The installer must sit in the marker's own directory.
        if (!string.Equals(Path.GetDirectoryName(marker), Path.GetDirectoryName(installer), PathComparison))
        {
            return 2;
        }

        // All log lines go to the marker path with ".log" appended.
        string log = marker + ".log";
        // Both flags are read in the catch block to decide whether a dialog may be shown.
        bool proceedReceived = false;
        bool applicationExited = false;
        try
        {
            using (Process target = Process.GetProcessById(applicationProcessId))
            {
                // If MainModule cannot be read, its exception goes to the catch block and Main
                // returns 1 without a dialog.
                if (!string.Equals(target.MainModule.FileName, application, PathComparison))
                {
                    throw new InvalidOperationException("无法确认正在运行的鸣达 AI 安装路径。");
                }
                if (!File.Exists(installer))
                {
                    throw new FileNotFoundException("找不到已下载的安装包。");
                }

                // WriteAllText replaces any log left by an earlier run; later lines append.
                File.WriteAllText(log, "waiting-for-application pid=" + applicationProcessId + Environment.NewLine);
                WriteMarker(marker + ".ready", Process.GetCurrentProcess().Id.ToString());

                Stopwatch proceedWait = Stopwatch.StartNew();
                // Polls every 100 ms, which is about 150 checks before the 15-second limit.
                while (!File.Exists(marker + ".proceed"))
                {
                    if (proceedWait.Elapsed >= TimeSpan.FromSeconds(15))
                    {
                        throw new TimeoutException("未收到应用退出确认。");
                    }
                    Thread.Sleep(100);
                }
                proceedReceived = true;

                Stopwatch exitWait = Stopwatch.StartNew();
                while (true)
                {
                    // Stored on each pass so the catch block knows whether the original process
                    // had already exited when a timeout or error occurred.
                    applicationExited = target.HasExited;
                    // Exit of the tracked process is not enough; another process running the same
                    // executable path also keeps the loop waiting.
                    if (applicationExited && !ApplicationRunning(application))
                    {
                        break;
                    }
                    if (exitWait.Elapsed >= TimeSpan.FromMinutes(3))
                    {
                        throw new TimeoutException("zenlelia AI 尚未退出。请关闭应用后重试更新。");
                    }
                    Thread.Sleep(500);
                }
            }

            Process update;
            // The stream stays open with FileShare.Read until the installer has started, so no
            // other handle can open the file for writing between the hash check and the launch.
            using (FileStream verified = File.Open(installer, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (!HashMatches(verified, expectedHash))
                {
                    throw new InvalidDataException("安装包校验失败，请重新下载。");
                }

                Log(log, "starting-installer");
                // "/S --updated" is passed as is; the working directory is set to the installer's
                // folder.
                ProcessStartInfo info = new ProcessStartInfo(installer, "/S --updated");
                info.UseShellExecute = false;
                info.WorkingDirectory = Path.GetDirectoryName(installer);
                info.CreateNoWindow = true;

                update = Process.Start(info);
                if (update == null)
                {
                    throw new InvalidOperationException("无法启动安装程序。");
                }
            }

            using (update)
            {
                Log(log, "installer-started pid=" + update.Id);
                update.WaitForExit();
                Log(log, "installer-exit code=" + update.ExitCode);
                // Exit code 1223 is rethrown as a Win32Exception so the catch block gives it its
                // own message instead of the generic exit-code text.
                if (update.ExitCode == 1223)
                {
                    throw new System.ComponentModel.Win32Exception(1223);
                }
                if (update.ExitCode != 0)
                {
                    throw new InvalidOperationException("安装程序退出，错误码 " + update.ExitCode + "。");
                }
            }

            WriteMarker(marker + ".result", "installer-exit code=0");
            return 0;
        }
        catch (Exception exception)
        {
            System.ComponentModel.Win32Exception systemError = exception as System.ComponentModel.Win32Exception;
            string message = systemError != null && systemError.NativeErrorCode == 1223
                ? "已取消 Windows 管理员授权。"
                : exception.Message;

            // Reporting failures are swallowed so that a log or marker error cannot stop the
            // return of 1.
            try { Log(log, "failed: " + message); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            try { WriteMarker(marker + ".result", message); } catch (IOException) { } catch (UnauthorizedAccessException) { }

            // Failures before the proceed marker arrived, or while the original process was still
            // alive, return 1 silently and leave the ".result" marker for the caller.
            if (proceedReceived && applicationExited)
            {
                ShowFailure(message, log, installer, application, expectedHash);
            }
            return 1;
        }
    }

    /// <summary>
    /// Matches processes by executable name without extension, then compares each one's full
    /// main-module path. An error while inspecting a candidate is ignored only if that process has
    /// exited in the meantime; otherwise it is rethrown and ends in Main's failure path. The
    /// finally block disposes every returned Process.
    /// </summary>
    private static bool ApplicationRunning(string application)
    {
        Process[] candidates = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(application));
        try
        {
            foreach (Process candidate in candidates)
            {
                try
                {
                    if (candidate.HasExited)
                    {
                        continue;
                    }
                    ProcessModule module = candidate.MainModule;
                    if (module != null && string.Equals(module.FileName, application, PathComparison))
                    {
                        return true;
                    }
                }
                catch (InvalidOperationException)
                {
                    if (!candidate.HasExited) { throw; }
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    if (!candidate.HasExited) { throw; }
                }
            }
            return false;
        }
        finally
        {
            foreach (Process candidate in candidates) { candidate.Dispose(); }
        }
    }

    private static bool HashMatches(Stream file, string expected)
    {
        using (SHA256 sha256 = SHA256.Create())
        {
            // BitConverter produces uppercase pairs joined by dashes, for example bytes 0xAB 0x01
            // give "AB-01", which becomes "AB01"; a 32-byte digest therefore yields 64 characters.
            string actual = BitConverter.ToString(sha256.ComputeHash(file)).Replace("-", "");
            // The comparison ignores case because the expected value is lowercase while the
            // computed one is uppercase.
            return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
        }
    }

    private static void Log(string file, string message)
    {
        File.AppendAllText(file, message + Environment.NewLine);
    }

    /// <summary>
    /// Contents are written to a ".tmp" file and then moved into place, so a reader never sees a
    /// half-written marker; File.Move throws if the target already exists.
    /// </summary>
    private static void WriteMarker(string path, string contents)
    {
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, contents, new UTF8Encoding(false));
        File.Move(temporary, path);
    }

    private static void ShowFailure(string message, string log, string installer, string application, string checksum)
    {
        try
        {
            // Yes relaunches the application, No reveals the installer, and Cancel does nothing;
            // the second button, No, is the default.
            DialogResult choice = MessageBox.Show(
                "安装未完成。" + message + "\n\n是：返回鸣达 AI 重试。\n否：在文件夹中查看安装包。\n取消：稍后处理。\n\n日志：" + log,
                "zenlelia AI 更新",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2);

            if (choice == DialogResult.Yes)
            {
                ProcessStartInfo restart = new ProcessStartInfo(application);
                restart.UseShellExecute = true;
                Process.Start(restart);
            }
            else if (choice == DialogResult.No)
            {
                using (FileStream verified = File.OpenRead(installer))
                {
                    // The installer is hashed again before being shown, since it may have changed
                    // after the failed run.
                    if (!HashMatches(verified, checksum))
                    {
                        throw new InvalidDataException("安装包校验失败，请返回鸣达 AI 重新下载。");
                    }
                }
                string explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
                ProcessStartInfo show = new ProcessStartInfo(explorer, "/select,\"" + installer + "\"");
                show.UseShellExecute = true;
                Process.Start(show);
            }
        }
        catch (Exception exception)
        {
            // Any error from the choices above, including a failed hash check, is reported in a
            // second message box.
            MessageBox.Show(exception.Message, "zenlelia AI 更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
