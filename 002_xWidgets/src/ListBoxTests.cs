using DevComponents.DotNetBar;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace xWidgets
{
    [ToolboxItem(true)]
    [System.ComponentModel.Description("ListBoxTests")]

    public class ListBoxTests : ListBoxAdv
    {
        public ListBoxTests() : base()
        {
        }

        /// <summary>
        /// Accepts a list but does not bind it to the control.
        /// </summary>
        public void SetDataSource(List<object> ds)
        {
        }

    }
}
