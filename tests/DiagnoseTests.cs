/*
 * Drives the diagnosis window end to end. Diagnose shows a form through StandIns, selects a server
 * entry and clicks the button, reaching the form's private controls by reflection. Tests then read
 * the status label, the result lines and the JSON reports that the HTTP server started by StandIns
 * writes into the upload folder. Each test takes the next report number as one more than the files
 * already in that folder. Tests that change shared state, such as an environment variable,
 * Url.ini, the upload folder or the default proxy, put it back in finally so later tests start
 * from the usual setup.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using NUnit.Framework;

namespace DtwsNetDiagnotor.Tests
{
    [TestFixture]
    public class DiagnoseTests
    {
        /// <summary>Selects the entry and clicks 开始检测, which returns when the diagnosis has ended.</summary>
        public static DtwsNetDiagnotorForm Diagnose(string szServer)
        {
            DtwsNetDiagnotorForm form = StandIns.ShowForm();
            StandIns.Field<ComboBox>(form, "ServerListComboBox").SelectedItem = szServer;
            StandIns.Field<Button>(form, "DiagnotorButton").PerformClick();
            return form;
        }

        public static string Status(DtwsNetDiagnotorForm form)
        {
            return StandIns.Field<Label>(form, "StatusLabel").Text;
        }

        public static int ReportCount()
        {
            return Directory.GetFiles(StandIns.szUploadDir).Length;
        }

        public static Worker.PostData Report(int nReport)
        {
            // Report n is read from n.json. Its JSON keys are matched to the fields of
            // Worker.PostData.
            using (FileStream tFile = File.OpenRead(StandIns.szUploadDir + "/" + nReport + ".json"))
            {
                return (Worker.PostData)new DataContractJsonSerializer(typeof(Worker.PostData)).ReadObject(tFile);
            }
        }

        [Test]
        public void DefaultServerPassesEveryStep()
        {
            // The count is taken before diagnosing. If earlier tests left 2 reports, this upload
            // is 3.json and the last result line must end in 3.
            int nReport = ReportCount() + 1;
            DtwsNetDiagnotorForm form = Diagnose("网通一区");

            Assert.AreEqual("检测完毕，网络正常", Status(form));
            List<string> tResults = StandIns.Results(form);
            Assert.AreEqual("诊断结果代码：" + nReport, tResults[tResults.Count - 1]);
            Worker.PostData tReport = Report(nReport);
            Assert.AreEqual("127.0.0.1", tReport.server_ip);
            Assert.AreEqual("0/4", tReport.ping_lost);
            Assert.IsTrue(tReport.port_connect);
            Assert.IsTrue(tReport.downloadpatch);
            form.Hide();
        }

        [Test]
        public void BattlefieldUploadsOnlyForTheFailingGksServer()
        {
            int nReport = ReportCount() + 1;
            DtwsNetDiagnotorForm form = Diagnose("瓦岗战场");

            Assert.AreEqual("检测完毕", Status(form));
            // Exactly one report is added for the whole battlefield, and it is for 127.0.0.2.
            Assert.AreEqual(nReport, ReportCount());
            Assert.AreEqual("127.0.0.2", Report(nReport).server_ip);
            form.Hide();
        }

        [Test]
        public void UnreachableGatewayStopsWithSolutionLinks()
        {
            // The variable is set only around Diagnose, which returns once the diagnosis has
            // ended. It is cleared in finally so a failure cannot leave it set for later tests.
            Environment.SetEnvironmentVariable("FAKE_PING_LOST", "1");
            DtwsNetDiagnotorForm form;
            try
            {
                form = Diagnose("网通一区");
            }
            finally
            {
                Environment.SetEnvironmentVariable("FAKE_PING_LOST", null);
            }

            List<string> tResults = StandIns.Results(form);
            CollectionAssert.Contains(tResults, "无法连接到网关（路由器）。解决方案");
            CollectionAssert.Contains(tResults, "域名解析（DNS）无法正常工作。解决方案");
            // The last line carries the fixed code c00000006 rather than a report number.
            Assert.AreEqual("诊断结果代码：c00000006", tResults[tResults.Count - 1]);
            // The foreach casts every control in the panel to LinkLabel, so any other control type
            // there throws InvalidCastException.
            foreach (LinkLabel tLabel in StandIns.Field<Panel>(form, "ResultPanel").Controls)
            {
                if (tLabel.Text == "无法连接到网关（路由器）。解决方案")
                {
                    // LinkArea covers only the trailing 解决方案. Tag holds a backslash page path of
                    // the form Worker.OpenSolution takes.
                    Assert.AreEqual("解决方案", tLabel.Text.Substring(tLabel.LinkArea.Start, tLabel.LinkArea.Length));
                    Assert.AreEqual(@"NetRepairGuide\ErrorCannotReachGateway.htm", tLabel.Tag);
                }
            }
            form.Hide();
        }

        [Test]
        public void MissingUrlIniIsReportedAndFailedUploadShowsLocalCode()
        {
            string szUrlIni = StandIns.szRoot + "/var/gac/Url.ini";
            // Both moves throw IOException if a .moved copy already exists from an interrupted
            // run.
            File.Move(szUrlIni, szUrlIni + ".moved");
            Directory.Move(StandIns.szUploadDir, StandIns.szUploadDir + ".moved");
            try
            {
                DtwsNetDiagnotorForm form = StandIns.ShowForm();
                CollectionAssert.Contains(StandIns.Results(form), "找不到配置文件：Url.ini");
                // Without Url.ini, only the three battlefields from StartTests' list remain, in
                // the same order.
                CollectionAssert.AreEqual(new string[] { "天梯战场", "瓦岗战场", "阴山战场" }, StandIns.Field<ComboBox>(form, "ServerListComboBox").Items);

                // With no server listed nothing is selected, and 开始检测 checks the configuration.
                StandIns.Field<Button>(form, "DiagnotorButton").PerformClick();
                List<string> tResults = StandIns.Results(form);
                CollectionAssert.Contains(tResults, "找不到配置文件：Url.ini");
                CollectionAssert.DoesNotContain(tResults, "无法下载服务器列表。");
                // The upload folder is gone, so no report number comes back and the line shows
                // c00000008 instead.
                Assert.AreEqual("诊断结果代码：c00000008", tResults[tResults.Count - 1]);
                form.Hide();
            }
            finally
            {
                File.Move(szUrlIni + ".moved", szUrlIni);
                Directory.Move(StandIns.szUploadDir + ".moved", StandIns.szUploadDir);
            }
        }

        [Test]
        public void PostToSilentServerGivesUpAtItsTimeout()
        {
            // The server takes the connection and never answers.
            TcpListener tSilent = new TcpListener(IPAddress.Loopback, 0);
            tSilent.Start();
            IWebProxy tProxy = WebRequest.DefaultWebProxy;
            // Every request now goes to the silent listener, whatever its host.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint)tSilent.LocalEndpoint).Port);
            try
            {
                DateTime tStart = DateTime.Now;
                // HttpPost must return an empty string once its 2000 timeout passes. The 30-second
                // bound shows it did not wait for HttpWebRequest's default of 100 seconds.
                Assert.AreEqual("", new NetHelper().HttpPost(@"http://diag.example/client/crossnetwork",
                    @"application/x-www-form-urlencoded", "server_ip=127.0.0.1", 2000));
                Assert.Less((DateTime.Now - tStart).TotalSeconds, 30);
            }
            finally
            {
                WebRequest.DefaultWebProxy = tProxy;
                tSilent.Stop();
            }
        }

        [Test]
        public void MouseWheelOverResultsScrollsThem()
        {
            DtwsNetDiagnotorForm form = StandIns.ShowForm();
            // Forty lines overflow the panel, so it has a scroll range.
            for (int n = 0; n < 40; ++n)
            {
                form.AddResult("结果 " + n);
            }
            // The results end scrolled to the last line; a turn away from the user over them scrolls up.
            Panel tPanel = StandIns.Field<Panel>(form, "ResultPanel");
            int nBottom = tPanel.VerticalScroll.Value;
            // Left and Top are relative to the panel's parent.
            Point tOverPanel = new Point(tPanel.Left + tPanel.Width / 2, tPanel.Top + tPanel.Height / 2);
            // OnMouseWheel is protected, so it is called through reflection. A delta of 120 is one
            // notch turned away from the user.
            typeof(Control).GetMethod("OnMouseWheel", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { new MouseEventArgs(MouseButtons.None, 0, tOverPanel.X, tOverPanel.Y, 120) });

            // Before the turn, the value was the maximum scroll position: the content height minus
            // the visible height. One notch moves it up by 120, for example from 900 to 780.
            Assert.AreEqual(tPanel.DisplayRectangle.Height - tPanel.ClientSize.Height, nBottom);
            Assert.AreEqual(nBottom - 120, tPanel.VerticalScroll.Value);
            form.Hide();
        }
    }
}
