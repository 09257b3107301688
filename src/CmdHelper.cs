using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace DtwsNetDiagnotor
{
    /// <summary>
    /// Runs commands through cmd.exe, either asynchronously with a completion callback or blocking
    /// while the window's message loop keeps running.
    /// </summary>
    public class CmdHelper
    {
        Worker.ExcuteCMDEndEventHandler hCMDExitHandler;

        private string szCMDResult { get; set; }
        private void cmdProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Output lines are collected as they arrive; the whole text goes to the handler only
            // once the process exits and its output has all been read.
            szCMDResult += e.Data + "\n";
            System.Console.WriteLine(e.Data);
        }
        private void cmdProcess_Exit(object sender, EventArgs e)
        {
            // Exited can come before the last output lines; WaitForExit() returns once they are in.
            Process p = sender as Process;
            p.WaitForExit();
            hCMDExitHandler(szCMDResult);
            p.Close();
        }

        public void CmdExcute(string command, Worker.ExcuteCMDEndEventHandler hHandler)
        {
            szCMDResult = "";
            hCMDExitHandler = hHandler;

            // A null or empty command starts nothing, and the handler is never called.
            if ((command != null) && (!command.Equals("")))
            {
                System.Diagnostics.Process p = new Process();
                System.Diagnostics.ProcessStartInfo start = new ProcessStartInfo();
                start.FileName = "cmd.exe";
                start.Arguments = "/C " + command;
                start.UseShellExecute = false;
                start.RedirectStandardInput = true;
                start.RedirectStandardOutput = true;
                start.CreateNoWindow = true;
                p.StartInfo = start;
                try
                {

                    p.OutputDataReceived += new DataReceivedEventHandler(cmdProcess_OutputDataReceived);
                    // Exited is raised only when EnableRaisingEvents is true; without it the
                    // handler would never run.
                    p.EnableRaisingEvents = true;
                    p.Exited += new EventHandler(cmdProcess_Exit);

                    p.Start();
                    // Must follow Start, because the output pipe exists only once the process is
                    // running.
                    p.BeginOutputReadLine();
                }
                catch (Exception e)
                {
                    // A start failure reports an empty result through the same handler, so callers
                    // see "" rather than an exception.
                    hCMDExitHandler("");
                }
            }
        }

        private string doCMDTask(string cmd)
        {
            Process p = new Process();
            p.StartInfo.FileName = "cmd.exe";
            p.StartInfo.Arguments = "/C " + cmd;
            // Mono on Unix splits Arguments by shell rules, so there the line goes as one quoted
            // argument and reaches cmd.exe as it is.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                p.StartInfo.Arguments = "/C '" + cmd.Replace("'", @"'\''") + "'";
            }
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            p.StandardInput.AutoFlush = true;
            // Error output is read and dropped, so a full error pipe cannot block the child.
            p.BeginErrorReadLine();
            // Output is read to the end before waiting for exit, so a full pipe cannot block the
            // child.
            string result = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            p.Close();
            return result;
        }

        private delegate string NewTaskDelegate(string szCommand);
        public string SyncExcuteCmd(string szCommand)
        {
            try
            {
                CmdHelper.NewTaskDelegate tRun = new CmdHelper.NewTaskDelegate(doCMDTask);
                // The command runs on a pool thread while DoEvents keeps the window responsive.
                // Other UI events, including clicks, can run during the wait.
                IAsyncResult tResult = tRun.BeginInvoke(szCommand, null, null);
                while (!tResult.IsCompleted)
                {
                    Application.DoEvents();
                }
                return tRun.EndInvoke(tResult);
            }
            catch (Exception e)
            {
                return "";
            }
        }
    }
}
