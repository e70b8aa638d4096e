// Stand-in for DotNetBar's ListBoxAdv, a third-party control that no registry serves: a plain ListBox.
using System.Windows.Forms;

namespace DevComponents.DotNetBar
{
    public class ListBoxAdv : ListBox
    {
    }
}
