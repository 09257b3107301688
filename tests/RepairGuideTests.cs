using System;
using System.IO;
using System.Threading;
using NUnit.Framework;

namespace DtwsNetDiagnotor.Tests
{
    [TestFixture]
    public class RepairGuideTests
    {
        [Test]
        public void SolutionLinkUnpacksAndOpensPageThenCloseRemovesGuide()
        {
            string szTemp = Environment.GetEnvironmentVariable("TEMP");
            string szOpened = szTemp + "/xdg-open.log";
            File.Delete(szOpened);
            Worker worker = new Worker(new DtwsNetDiagnotorForm());

            worker.OpenSolution(@"NetRepairGuide\ErrorDns.htm");

            string szPage = szTemp + "/NetRepairGuide/NetRepairGuide/ErrorDns.htm";
            StringAssert.Contains("<h1>域名解析（DNS）无法正常工作</h1>", File.ReadAllText(szPage));
            Assert.IsFalse(File.Exists(szTemp + "/NetRepairGuide.exe"));
            // start returns at once, before xdg-open has run.
            DateTime tEnd = DateTime.Now.AddSeconds(10);
            while (!File.Exists(szOpened) && DateTime.Now < tEnd)
            {
                Thread.Sleep(100);
            }
            Assert.AreEqual(szPage, File.ReadAllText(szOpened).Trim());

            worker.deleteTempFile();
            Assert.IsFalse(Directory.Exists(szTemp + "/NetRepairGuide"));
        }
    }
}
