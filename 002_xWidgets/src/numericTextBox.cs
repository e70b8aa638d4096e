using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace xWidgets
{
    [ToolboxItem(true)]
    [System.ComponentModel.Description("numericTextBox")]
    public class numericTextBox : TextBox
    {
        /// <summary>
        /// The largest value taken; 0 means no bound.
        /// </summary>
        public int Maximum { get; set; }

        /// <summary>
        /// The number in the box, or null while it is empty.
        /// </summary>
        public int? Value
        {
            get { return int.TryParse(Text, out int value) ? value : (int?)null; }
        }

        /// <summary>
        /// Drops every character that is not a digit, however it came in, and holds the value at
        /// Maximum.
        /// </summary>
        protected override void OnTextChanged(System.EventArgs e)
        {
            string digits = new string(Text.Where(char.IsDigit).ToArray());
            if (Maximum > 0 && digits.Length > 0 && (!int.TryParse(digits, out int value) || value > Maximum))
                digits = Maximum.ToString();
            if (digits != Text)
            {
                Text = digits;
                SelectionStart = Text.Length;
                return;
            }
            base.OnTextChanged(e);
        }
    }
}
