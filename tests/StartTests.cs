using System.IO;
using System.Windows.Forms;
using NUnit.Framework;

namespace DtwsNetDiagnotor.Tests
{
    [TestFixture]
    public class StartTests
    {
        [Test]
        public void StartListsServersSelectsDefaultThenBattlefields()
        {
            DtwsNetDiagnotorForm form = StandIns.ShowForm();

            ComboBox tCombo = StandIns.Field<ComboBox>(form, "ServerListComboBox");
            CollectionAssert.AreEqual(new string[] { "电信一区", "电信二区", "网通一区", "天梯战场", "瓦岗战场", "阴山战场" }, tCombo.Items);
            Assert.AreEqual("网通一区", tCombo.SelectedItem);
            Assert.IsTrue(StandIns.Field<Button>(form, "DiagnotorButton").Enabled);
            form.Hide();
        }

        [Test]
        public void StartReportsMissingUrlIni()
        {
            string szUrlIni = StandIns.szRoot + "/var/gac/Url.ini";
            File.Move(szUrlIni, szUrlIni + ".moved");
            try
            {
                DtwsNetDiagnotorForm form = StandIns.ShowForm();

                CollectionAssert.Contains(StandIns.Results(form), "找不到配置文件：Url.ini");
                CollectionAssert.AreEqual(new string[] { "天梯战场", "瓦岗战场", "阴山战场" }, StandIns.Field<ComboBox>(form, "ServerListComboBox").Items);
                form.Hide();
            }
            finally
            {
                File.Move(szUrlIni + ".moved", szUrlIni);
            }
        }
    }
}
