/*
 * Checks that Worker.OpenSolution unpacks the repair guide under TEMP and hands the page to
 * xdg-open, and that deleteTempFile removes the unpacked folder. The test runs with TEMP as given
 * and below a folder whose name contains a space.
 */
using System;
using System.IO;
using System.Threading;
using NUnit.Framework;

namespace DtwsNetDiagnotor.Tests
{
    [TestFixture]
    public class RepairGuideTests
    {
        /// <summary>
        /// TEMP is read when the fixture is built, before any case changes it, so TearDown can
        /// restore it.
        /// </summary>
        private string m_szTemp = Environment.GetEnvironmentVariable("TEMP");

        [TearDown]
        public void RestoreTemp()
        {
            Environment.SetEnvironmentVariable("TEMP", m_szTemp);
        }

        // TEMP as it is, and below a folder whose name has a space, as a user name may.
        [TestCase("")]
        [TestCase("/guide temp")]
        public void SolutionLinkUnpacksAndOpensPageThenCloseRemovesGuide(string szSubDir)
        {
            string szTemp = m_szTemp + szSubDir;
            Directory.CreateDirectory(szTemp);
            Environment.SetEnvironmentVariable("TEMP", szTemp);
            string szOpened = szTemp + "/xdg-open.log";
            // The log is deleted first, so a log left by the other case cannot end the wait.
            File.Delete(szOpened);
            Worker worker = new Worker(new DtwsNetDiagnotorForm());

            worker.OpenSolution(@"NetRepairGuide\ErrorDns.htm");

            // The extractor adds its own NetRepairGuide folder inside the one under TEMP, so the
            // name appears twice.
            string szPage = szTemp + "/NetRepairGuide/NetRepairGuide/ErrorDns.htm";
            StringAssert.Contains("<h1>域名解析（DNS）无法正常工作</h1>", File.ReadAllText(szPage));
            Assert.IsFalse(File.Exists(szTemp + "/NetRepairGuide.exe"));
            // start returns at once, before xdg-open has run.
            DateTime tEnd = DateTime.Now.AddSeconds(10);
            while (!File.Exists(szOpened) && DateTime.Now < tEnd)
            {
                Thread.Sleep(100);
            }
            // Trim drops the line end.
            Assert.AreEqual(szPage, File.ReadAllText(szOpened).Trim());

            worker.deleteTempFile();
            Assert.IsFalse(Directory.Exists(szTemp + "/NetRepairGuide"));
        }
    }
}
