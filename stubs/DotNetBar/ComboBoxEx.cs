// Stand-in for DotNetBar's ComboBoxEx, a third-party control that no registry serves: a ComboBox that
// draws each item as the values of its DropDownColumns columns, or as its item text where none are set.
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace DevComponents.DotNetBar.Controls
{
    public class ComboBoxEx : ComboBox
    {
        public string DropDownColumns { get; set; }

        public string DropDownColumnsHeaders { get; set; }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.DrawBackground();
            if (e.Index >= 0)
            {
                object item = Items[e.Index];
                string text = string.IsNullOrEmpty(DropDownColumns) ? GetItemText(item)
                    : string.Join("  ", DropDownColumns.Split(',').Select(c => TypeDescriptor.GetProperties(item)[c.Trim()]?.GetValue(item)));
                TextRenderer.DrawText(e.Graphics, text, e.Font, e.Bounds, e.ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            }
            e.DrawFocusRectangle();
            base.OnDrawItem(e);
        }
    }
}
