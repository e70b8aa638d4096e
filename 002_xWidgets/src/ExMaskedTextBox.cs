/*
 * A MaskedTextBox for dates. Setting DateFormat derives a digit mask. On Validating, the control
 * checks its text through the IsValidDate extension and copies the matching message from
 * GetLastError into ValidationError. The extensions record the outcome in a static LastError
 * shared by every instance, so GetLastError must be read right after the IsValidDate call it
 * describes. Parsing uses the text with its literals, while NoMask returns only the typed
 * characters. ToDateTime, ToDate and ToTime parse the text with a given format provider and throw
 * where it does not parse.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;
using xEngine.Framework;

namespace xWidgets
{
    [ToolboxItem(true)]
    [System.ComponentModel.Description("ExMaskedTextBox")]
    public class ExMaskedTextBox : MaskedTextBox
    {
        private string m_DateFormat;
        private bool m_AllowEmpty;
        private bool m_AllowFuture;

        /// <summary>
        /// Holds the message from the last Validating run. It is empty when the date passed or was
        /// allowed to be empty.
        /// </summary>
        private String m_validationerror;

        [Browsable(true)]
        [Category("Extended Properties")]
        [Description("sets Date Format")]
        [DisplayName("Date Format")]
        public String DateFormat
        {
            get
            {
                return m_DateFormat;
            }
            set
            {
                // The mask is rebuilt on every assignment, e.g. "dd/mm/yyyy" yields "00/00/0000".
                m_DateFormat = value;
                Mask = GetMask();
            }
        }

        [Browsable(true)]
        [Category("Extended Properties")]
        [Description("Allow Empty Date")]
        [DisplayName("Empty Date")]
        public Boolean AllowEmpty
        {
            get { return m_AllowEmpty; }
            set
            {
                m_AllowEmpty = value;
            }
        }

        [Browsable(true)]
        [Category("Extended Properties")]
        [Description("Allow Future Date")]
        [DisplayName("Future Date")]
        public Boolean AllowFuture
        {
            get { return m_AllowFuture; }
            set
            {
                m_AllowFuture = value;
            }
        }

        public String ValidationError
        {
            get { return m_validationerror; }
            set
            {
                m_validationerror = value;
            }
        }

        public ExMaskedTextBox() : base()
        {
            // Validation runs when focus leaves the control. The handler never sets e.Cancel, so
            // focus still moves on after a failed check and callers read ValidationError instead.
            Validating += ExMaskedTextBoxDate_Validating;
        }

        private void ExMaskedTextBoxDate_Validating(object sender, CancelEventArgs e)
        {
            // Matching is case-insensitive through ToUpper. Each of the four recognised layouts
            // runs the same check with a 120-year limit, and any other format leaves
            // ValidationError as it was.
            switch (DateFormat.ToUpper())
            {
                case "MM/DD/YYYY":
                    this.IsValidDate(120, AllowFuture, AllowEmpty);
                    ValidationError = this.GetLastError();
                    break;
                case "DD/MM/YYYY":
                    this.IsValidDate(120, AllowFuture, AllowEmpty);
                    ValidationError = this.GetLastError();
                    break;
                case "YYYY/MM/DD":
                    this.IsValidDate(120, AllowFuture, AllowEmpty);
                    ValidationError = this.GetLastError();
                    break;
                case "YYYY/DD/MM":
                    this.IsValidDate(120, AllowFuture, AllowEmpty);
                    ValidationError = this.GetLastError();
                    break;
            }
        }

        private String GetMask()
        {
            String fmt = DateFormat.ToUpper();
            // In a mask, 0 requires a digit and / stands for the culture's date separator, so
            // "YYYY/MM/DD" becomes "0000/00/00".
            fmt = fmt.Replace('M', '0');
            fmt = fmt.Replace('D', '0');
            fmt = fmt.Replace('Y', '0');
            return fmt;
        }
    }

    public static class ExMaskTextBoxExtensions
    {
        /// <summary>
        /// This is shared by all controls, and each IsValidDate call overwrites it.
        /// </summary>
        public static eDateError LastError;
        private static DateTime datetime;

        public static String NoMask(this ExMaskedTextBox mtb)
        {
            // TextMaskFormat is switched only to read the bare input, then set to
            // IncludePromptAndLiterals regardless of its earlier value.
            mtb.TextMaskFormat = MaskFormat.ExcludePromptAndLiterals;
            string text = mtb.Text;
            mtb.TextMaskFormat = MaskFormat.IncludePromptAndLiterals;
            return text;
        }

        public static bool IsValidDate(this ExMaskedTextBox mtb, int maxYears, bool fAllowFuture, bool fAllowEmpty=false)
        {
            // Resetting first means a passing check leaves no stale error behind.
            LastError = eDateError.eDE_NO_ERROR;
            mtb.TextMaskFormat = MaskFormat.ExcludePromptAndLiterals;
            string text = mtb.Text;
            mtb.TextMaskFormat = MaskFormat.IncludePromptAndLiterals;

            // The emptiness test uses the literal-free text, so a box showing only separators
            // counts as blank.
            if (fAllowEmpty && string.IsNullOrEmpty(text))
                return true;
            else if (!fAllowEmpty && string.IsNullOrEmpty(text))
            {
                LastError = eDateError.eDE_BLANK;
                return false;
            }

            // Check for valid format
            if (!DateTime.TryParse(mtb.Text, out datetime))
            {
                LastError = eDateError.eDE_INVALID_DATE;
                return false;
            }

            // TryParse above read the text with its literals under the current culture. Any moment
            // later than now counts as future, and allowed future dates return before the age
            // check.
            bool fFuture = DateTime.Compare(datetime, DateTime.Now) > 0;
            if (!fAllowFuture && fFuture)
            {
                LastError = eDateError.eDE_FUTURE_DATE;
                return false;
            }

            if (fFuture)
                return true;

            // Age in whole years must not exceed maxYears: with 120, an age of exactly 120 passes
            // and 121 fails.
            if (datetime.ToAge().Years > maxYears)
            {
                LastError = eDateError.eDE_TO_OLD;
                return false;
            }

            return true;
        }

        public static DateTime ToDateTime(this ExMaskedTextBox mtb, DateTimeFormatInfo formatInfo_)
        {
            // Unlike IsValidDate, which reports through LastError, this throws when the text does
            // not parse under formatInfo_.
            return DateTime.Parse(mtb.Text, formatInfo_);
        }

        public static DateTime ToDate(this ExMaskedTextBox mtb, DateTimeFormatInfo formatInfo_)
        {
            return mtb.ToDateTime(formatInfo_).Date;
        }

        public static DateTime ToTime(this ExMaskedTextBox mtb, DateTimeFormatInfo formatInfo_)
        {
            // Only the time part is kept, placed on DateTime.MinValue's date, e.g. 14:30 becomes 1
            // January 0001 14:30.
            return DateTime.MinValue + mtb.ToDateTime(formatInfo_).TimeOfDay;
        }

        public static String GetLastError(this ExMaskedTextBox mtb)
        {
            // The age message names 120 years whatever maxYears was passed to IsValidDate.
            switch (LastError)
            {
                case eDateError.eDE_BLANK:
                    return "You must enter a date";
                case eDateError.eDE_FUTURE_DATE:
                    return "A future Date is not allowed";
                case eDateError.eDE_TO_OLD:
                    return "Date is older than 120 years";
                case eDateError.eDE_INVALID_DATE:
                    return "Invalid Date Format";
                default:
                    return string.Empty;
            }
        }
    }

}
