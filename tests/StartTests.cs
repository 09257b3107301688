/*
 * Checks that the shown form lists the three zones followed by the three battlefields, selects
 * 网通一区 by default and enables the button.
 */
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
    }
}
