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
        /// Binds the list to the control, which shows each item's text.
        /// </summary>
        public void SetDataSource(List<object> ds)
        {
            DataSource = ds;
        }

    }
}
