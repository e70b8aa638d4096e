/*
 * A ComboBoxEx for location rows that keeps SelectedRow in step with the selection and can narrow
 * its BindingSource to one facility. Both constructors attach the SelectedValueChanged handler.
 * SetOptions copies an ExCb settings bundle onto the control and binds the data last. Filter then
 * uses the FacilityId and FacilityColumn taken from it. Set, Get and GetSelected read and write
 * the selected value as an int, with Opts naming special entries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing.Design;
using System.Linq;
using System.Windows.Forms;
using DevComponents.DotNetBar;
using DevComponents.DotNetBar.Controls;
using xEngine.Framework;
using xLab.Enums;

namespace xWidgets
{
    [ToolboxItem(true)]
    [System.ComponentModel.Description("Location ComboBoxEx")]
    public class LocationComboBoxEx : ComboBoxEx
    {
        private DataRow m_SelectedRow;
        private Object m_SelectedObject;
        private Int32 m_codeWidth;
        private Int32 m_nameWidth;
        private int? m_FacilityId = null;
        private string m_FacilityColumn;
        /// <summary>
        /// Initialised here so Opts.Contains in Set works before any options are assigned.
        /// </summary>
        private List<int> m_opts = new List<int>();

        public DataRow SelectedRow
        {
            get { return this.m_SelectedRow; }
            set { this.m_SelectedRow = value; }
        }

        /// <summary>
        /// Reads straight from the current SelectedItem.
        /// </summary>
        public object SelectedObject
        {
            get { return this.SelectedItem; }
            set { this.m_SelectedObject = value; }
        }

        public Int32 CodeWidth
        {
            get { return this.m_codeWidth; }
            set { this.m_codeWidth = value; }
        }

        public Int32 NameWidth
        {
            get { return this.m_nameWidth; }
            set { this.m_nameWidth = value; }
        }

        public int? FacilityId
        {
            get { return m_FacilityId; }
            set { m_FacilityId = value; }
        }

        public string FacilityColumn
        {
            get { return m_FacilityColumn; }
            set { m_FacilityColumn = value; }
        }

        public List<int> Opts
        {
            get { return this.m_opts; }
            set { m_opts = value; }
        }


        public LocationComboBoxEx() : base()
        {
            SelectedValueChanged += new EventHandler(LocationComboBoxEx_SelectedValueChanged);
        }

        public LocationComboBoxEx(List<int> opts_) : base()
        {
            foreach (var it in opts_)
                m_opts.Add(it);
            SelectedValueChanged += new EventHandler(LocationComboBoxEx_SelectedValueChanged);
        }

        void LocationComboBoxEx_SelectedValueChanged(object sender, EventArgs e)
        {
            // Items must be DataRowView, otherwise the cast throws.
            var itm = (DataRowView)((ComboBoxEx)sender).SelectedItem;
            if (itm != null)
            {

                SelectedRow = ((DataRowView)SelectedItem).Row;
            }
            else
                SelectedRow = null;
        }



        /// <summary>
        /// DataSource must be a BindingSource because RemoveFilter runs before the try. Any error
        /// after that point makes the method return 0.
        /// </summary>
        public int Filter()
        {
            var bs = (BindingSource)DataSource;
            bs.RemoveFilter();

            try
            {
                string sFilter = string.Empty;

                var strFacility = string.Empty;

                if (FacilityId != null)
                {
                    // Keeps rows of this facility plus rows marked -1, e.g. FacilityId 5 on column
                    // FacId gives "(FacId = 5 OR FacId = -1)".
                    strFacility = string.Format("({0} = {1} OR {2} = -1)", FacilityColumn, FacilityId, FacilityColumn);
                    bs.Filter = strFacility;
                }

                // If a single row remains, the method returns 1 at once with the facility filter
                // left in place.
                if (bs.Count == 1)
                {
                    return 1;
                }

                if (!string.IsNullOrEmpty(sFilter))
                {
                    for (var i = 0; i < Opts.Count; i++)
                    {
                        sFilter = string.Format("{0},'{1}'", sFilter, Opts[i]);
                    }
                }

                // Without a FacilityId no filter is set, and the full row count is returned.
                if (string.IsNullOrEmpty(strFacility) && string.IsNullOrEmpty(sFilter))
                    return bs.Count;

                if (!string.IsNullOrEmpty(strFacility) && !string.IsNullOrEmpty(sFilter))
                    sFilter = string.Format("{0}) AND {1} = {2}", sFilter, FacilityColumn, FacilityId);
                else if (!string.IsNullOrEmpty(strFacility))
                    sFilter = strFacility;
                else
                    sFilter += ")";

                // With only the facility clause, this reapplies the expression set above.
                bs.Filter = sFilter;

                return bs.Count;
            }
            catch(Exception)
            {
                // A bad column name or expression ends here and is reported as zero rows.
                return 0;
            }
        }

        /// <summary>
        /// DisplayMember and ValueMember are set before DataSource so the binding uses them. Opts
        /// then shares the same list instance held by opts.
        /// </summary>
        public void SetOptions(ExCb opts)
        {
            AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
            DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            DisplayMember = opts.DisplayMember;
            ValueMember = opts.ValueMember;
            DropDownColumns = opts.DropDownColumns;
            DropDownColumnsHeaders = opts.DropDownColumnsHeaders;
            FacilityId = opts.FacilityId;
            FacilityColumn = opts.FacilityCol;
            Opts = opts.Opts;
            DataSource = opts.Bs;
            FormattingEnabled = true;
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
            // Values below 1, such as special entries, read as no selection.
            if (SelectedValue == null || (int)SelectedValue < 1)
                return null;

            return (int)SelectedValue;
        }

        public int GetSelected(eBsAdditions default_ = eBsAdditions.eBS_INVALID)
        {
            // Unlike Get, this returns special values unchanged and default_ only when nothing is
            // selected.
            if (SelectedValue == null)
                return (int)default_;

            return (int)SelectedValue;
        }

    }

    /// <summary>
    /// Settings bundle applied by SetOptions and ModelBs.SetComboEx. FacilityCol feeds
    /// FacilityColumn and Bs becomes the DataSource.
    /// </summary>
    public class ExCb
    {
        public string DisplayMember { get; set; }
        public string ValueMember { get; set; }
        public string DropDownColumns { get; set; }

        public string DropDownColumnsHeaders { get; set; }
                
        public int? FacilityId { get; set; }

        public string FacilityCol { get; set; }

        public BindingSource Bs { get; set; }

        public List<int> Opts { get; set; } = new List<int>();
    }
}
