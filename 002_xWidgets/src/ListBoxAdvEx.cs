/*
 * A toolbox-visible ListBoxAdv subclass whose constructor only calls the base.
 */
using DevComponents.DotNetBar;
using System.ComponentModel;

namespace xWidgets
{
    [ToolboxItem(true)]
    [System.ComponentModel.Description("ListBoxAdvEx")]

    public class ListBoxAdvEx : ListBoxAdv
    {
        public ListBoxAdvEx() : base()
        {
        }
    }
}
