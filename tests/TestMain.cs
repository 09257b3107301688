using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using NUnit.Framework;

namespace DtwsNetDiagnotor.Tests
{
    static class TestMain
    {
        /// <summary>
        /// Runs NUnit's console runner on this assembly in this process, so that
        /// Application.StartupPath is bin/Release, as it is for the tool.
        /// </summary>
        [STAThread]
        static int Main()
        {
            return NUnit.ConsoleRunner.Runner.Main(new string[] { "-nologo", "-domain:None", Assembly.GetExecutingAssembly().Location });
        }
    }

    /// <summary>
    /// Starts stubs/server.py on a free port for all tests, points http_proxy at it, and puts
    /// tests/fake and stubs/ first on PATH.
    /// </summary>
    [SetUpFixture]
    public class StandIns
    {
        public static string szRoot = Path.GetFullPath(Application.StartupPath + "/../..");
        public static string szUploadDir = Environment.GetEnvironmentVariable("TEMP") + "/uploads";

        private Process m_tServer;

        [SetUp]
        public void StartServer()
        {
            if (Directory.Exists(szUploadDir))
            {
                Directory.Delete(szUploadDir, true);
            }
            ProcessStartInfo tInfo = new ProcessStartInfo("python3", "stubs/server.py 0 " + szUploadDir);
            tInfo.WorkingDirectory = szRoot;
            tInfo.UseShellExecute = false;
            tInfo.RedirectStandardOutput = true;
            m_tServer = Process.Start(tInfo);
            string szPort = m_tServer.StandardOutput.ReadLine();

            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + szPort);
            Environment.SetEnvironmentVariable("PATH", szRoot + "/tests/fake:" + szRoot + "/stubs:" + Environment.GetEnvironmentVariable("PATH"));
        }

        [TearDown]
        public void StopServer()
        {
            m_tServer.Kill();
        }

        public static T Field<T>(object obj, string szName)
        {
            return (T)obj.GetType().GetField(szName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(obj);
        }

        /// <summary>Shows a new window and waits until its Shown handler has filled the server list.</summary>
        public static DtwsNetDiagnotorForm ShowForm()
        {
            DtwsNetDiagnotorForm form = new DtwsNetDiagnotorForm();
            form.Show();
            ComboBox tCombo = Field<ComboBox>(form, "ServerListComboBox");
            DateTime tEnd = DateTime.Now.AddSeconds(60);
            while (tCombo.Items.Count == 0 && DateTime.Now < tEnd)
            {
                Application.DoEvents();
            }
            return form;
        }

        /// <summary>The result panel's lines, in the order they were added.</summary>
        public static List<string> Results(DtwsNetDiagnotorForm form)
        {
            List<string> tLines = new List<string>();
            foreach (Control tLabel in Field<Panel>(form, "ResultPanel").Controls)
            {
                tLines.Insert(0, tLabel.Text);
            }
            return tLines;
        }
    }
}
