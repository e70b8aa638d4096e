/*
 * A ComboBoxEx bound to a BindingSource of data rows that tracks the selected DataRow, filters its
 * list, and reads or writes the selected value as a nullable int. SelectedRow is kept current by a
 * SelectedValueChanged handler. Only the opts_ constructor and EnableSelectedIndexChanged attach
 * that handler, and DisableSelectedIndexChanged detaches it, so setup code can bind data without
 * it running. FilterBy and both Filter overloads clear the previous filter before applying a new
 * one. Opts lists the special values that Set may select when no value is given.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Design;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevComponents.DotNetBar.Controls;
using xEngine.Framework;
using xLab.Enums;

namespace xWidgets
{
    [ToolboxItem(true)]
    [System.ComponentModel.Description("Generic ComboBoxEx")]
    public class GenericComboBoxEx : ComboBoxEx
    {
        public DataRow SelectedRow { get; set; }

        /// <summary>
        /// Lists the special entry values that Set(null, itm) may select.
        /// </summary>
        public List<int> Opts { get; set; } = new List<int>();

        public int CodeWidth { get; set; }

        public int NameWidth { get; set; }

        public int? FacilityId { get; set; }
        public string FacilityColumn { get; set; }

        public GenericComboBoxEx() : base()
        {
        }

        public GenericComboBoxEx(List<int> opts_) : base()
        {
            foreach (var it in opts_)
                Opts.Add(it);

           // The parameterless constructor does not attach this handler, so SelectedRow does not
           // follow the selection until EnableSelectedIndexChanged is called.
           SelectedValueChanged += new EventHandler(GenericComboBoxEx_SelectedValueChanged);
        }

 
        void GenericComboBoxEx_SelectedValueChanged(object sender, EventArgs e)
        {
            // Items must be DataRowView, as they are with a DataTable behind the BindingSource;
            // any other item type makes the cast throw.
            var itm = (DataRowView)((ComboBoxEx)sender).SelectedItem;
            if (itm != null)
            {
                SelectedRow = ((DataRowView)SelectedItem).Row;
            }
            else
                SelectedRow = null;
        }

        public void EnableSelectedIndexChanged()
        {
            // Each call adds another subscription, so calling it twice runs the handler twice per
            // change.
            SelectedValueChanged += new EventHandler(GenericComboBoxEx_SelectedValueChanged);
        }

        public void DisableSelectedIndexChanged()
        {
            // A fresh delegate for the same method and instance still removes the attached one.
            SelectedValueChanged -= new EventHandler(GenericComboBoxEx_SelectedValueChanged);
        }

        #region C1
        /// <summary>
        /// Lets a host editor initialise the control from a value plus Font, BackColor and
        /// ForeColor entries in attributes. A missing key makes the cast throw.
        /// </summary>
        public void C1EditorInitialize(object value, IDictionary attributes)
        {
            AutoSize = true;
            // Set the new control's appearance.
            Font = (Font)attributes["Font"];
            BackColor = (Color)attributes["BackColor"];
            ForeColor = (Color)attributes["ForeColor"];
            // Initialize the new control's value.
            Text = "";
            if (value != null) Text = value.ToString();
        }

        // Returns the current value of the editor control.
        public object C1EditorGetValue()
        {
            return this.Text;
        }

        // Returns the type of user interface that the editor uses.
        public UITypeEditorEditStyle C1EditorGetStyle()
        {
            return UITypeEditorEditStyle.DropDown;
        }
        #endregion

        #region Reflection
        /// <summary>
        /// DataSource must be a BindingSource. The method returns the number of rows left after
        /// filtering.
        /// </summary>
        public int FilterBy(string ColumnName_, object item, bool like_ = true)
        {
            var bs = (BindingSource)DataSource;
            bs.RemoveFilter();

            string sFilter = string.Empty;

            switch (Type.GetTypeCode(item.GetType()))
            {
                case TypeCode.Boolean:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    // The invariant culture keeps a decimal point, e.g. Price and 2.5 give "Price
                    // = 2.5".
                    sFilter = string.Format(CultureInfo.InvariantCulture, "{0} = {1}", ColumnName_, item);
                    break;
                case TypeCode.String:
                    // Quotes are doubled for the filter syntax, and * makes a prefix match:
                    // "O'Neil" gives Name LIKE 'O''Neil*'.
                    if (like_)
                        sFilter = ColumnName_ + " LIKE '" + item.ToString().Replace("'", "''") + "*'";
                    else
                        sFilter = ColumnName_ + " = '" + item.ToString().Replace("'", "''") + "'";
                    break;
                case TypeCode.UInt32:
                    break;
                case TypeCode.UInt64:
                    break;
                case TypeCode.Single:
                    break;
            }

            // For types not handled above, sFilter stays empty and every row shows.
            bs.Filter = sFilter;
            return bs.Count;
        }

        public void Filter()
        {
            var bs = (BindingSource)DataSource;
            if (bs == null)
                return;
            bs.RemoveFilter();

        }

        public void Filter(List<SelectFilterItems> filterList, bool fLike)
        {
            var bs = (BindingSource)DataSource;
            if (bs == null)
                return;
            bs.RemoveFilter();

            if (filterList.Count == 0)
                return;

            string sFilter = BuildSelectFilter.BuildFilter(filterList, fLike);
            if (string.IsNullOrWhiteSpace(sFilter))
                return;

            // If the BindingSource rejects the expression, the error is ignored and the list stays
            // unfiltered after the RemoveFilter above.
            try
            {
                bs.Filter = sFilter;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Selects the item by its value member; DisplayMember is not changed.
        /// </summary>
        public void SetDisplayMember(int id_)
        {
            SelectedValue = id_;
        }

        public void Set(int? value, eBsAdditions itm = eBsAdditions.eBS_INVALID)
        {
            if (value != null)
            {
                SelectedValue = value;
            }
            else
            {
                if (Opts.Count == 0)
                    SelectedIndex = -1;

                // With no value, the entry for itm is chosen only if Opts lists it; otherwise
                // nothing is selected.
                if (Opts.Contains((int)itm))
                    SelectedValue = (int)itm;
                else
                    SelectedIndex = -1;
            }
        }

        public int? Get()
        {
            // Values below 1, such as special entries 0 or -1, read as no selection.
            if (SelectedValue == null || (int)SelectedValue < 1)
                return null;

            return (int)SelectedValue;
        }

        public int GetSelected(eBsAdditions default_ = eBsAdditions.eBS_INVALID)
        {
            // Unlike Get, this returns special values as they are and falls back to default_ only
            // when nothing is selected.
            if (SelectedValue == null)
                return (int)default_;

            return (int)SelectedValue;
        }
        #endregion

    }


}
