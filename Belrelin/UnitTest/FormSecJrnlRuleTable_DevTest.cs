/*
 * Shows the rule-table form as a blocking modal dialog; lacking [Fact], xUnit never runs it.
 */
using Xunit;
using Belrelin.GUI;

namespace Belrelin.UnitTest
{
    public class FormSecJrnlRuleTable_DevTest
    {
        public void open_form()
        {
            FormSecJrnlRuleTable form = new FormSecJrnlRuleTable();
            form.ShowDialog();
        }
    }
}
