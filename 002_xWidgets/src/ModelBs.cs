using DevComponents.DotNetBar;
using DevComponents.DotNetBar.Controls;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using xEngine.Framework;
using xLab.Enums;

namespace xWidgets
{
    public static class ModelBs
    {
        /// <summary>
        /// Matches exact types only, so a subclass of these boxes is left unchanged; any other type
        /// is ignored.
        /// </summary>
        public static void SetComboEx(object item,ExCb opts,AutoCompleteMode autoComplete = AutoCompleteMode.SuggestAppend)
        {
            if (item.GetType()==typeof(GenericComboBoxEx))
            {
                GenericComboBoxEx ewDisposition = (GenericComboBoxEx)item;
                ewDisposition.AutoCompleteMode = autoComplete;
                // Setting the completion source is skipped when completion is off.
                if (autoComplete != AutoCompleteMode.None)
                    ewDisposition.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
                ewDisposition.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
                // The handler is detached while binding so intermediate selection changes during
                // setup do not update SelectedRow, then attached again.
                ewDisposition.DisableSelectedIndexChanged();
                ewDisposition.DisplayMember = opts.DisplayMember;
                ewDisposition.ValueMember = opts.ValueMember;
                ewDisposition.DropDownColumns = opts.DropDownColumns;
                ewDisposition.DropDownColumnsHeaders = opts.DropDownColumnsHeaders;
                ewDisposition.FacilityId = opts.FacilityId;
                ewDisposition.FacilityColumn = opts.FacilityCol;
                ewDisposition.Opts=opts.Opts;
                ewDisposition.DataSource = opts.Bs;
                ewDisposition.FormattingEnabled = true;
                ewDisposition.EnableSelectedIndexChanged();
            }
            else if (item.GetType() == typeof(LocationComboBoxEx))
            {
                LocationComboBoxEx cbScene = (LocationComboBoxEx)item;
                cbScene.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
                cbScene.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
                cbScene.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
                cbScene.DisplayMember = opts.DisplayMember;
                cbScene.ValueMember = opts.ValueMember;
                cbScene.DropDownColumns = opts.DropDownColumns;
                cbScene.DropDownColumnsHeaders = opts.DropDownColumnsHeaders;
                cbScene.FacilityId = opts.FacilityId;
                cbScene.FacilityColumn = opts.FacilityCol;
                cbScene.Opts=opts.Opts;
                cbScene.DataSource = opts.Bs;
                cbScene.FormattingEnabled = true;
            }
            else if (item.GetType() == typeof(PhysicianComboBoxEx))
            {
                PhysicianComboBoxEx cbPhysician = (PhysicianComboBoxEx)item;
                cbPhysician.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
                cbPhysician.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
                cbPhysician.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
                cbPhysician.DisplayMember = opts.DisplayMember;
                cbPhysician.ValueMember = opts.ValueMember;
                cbPhysician.DropDownColumns = opts.DropDownColumns;
                cbPhysician.DropDownColumnsHeaders = opts.DropDownColumnsHeaders;
                cbPhysician.FacilityId = opts.FacilityId;
                cbPhysician.FacilityColumn = opts.FacilityCol;
                cbPhysician.Opts=opts.Opts;
                cbPhysician.DataSource = opts.Bs;
                cbPhysician.FormattingEnabled = true;
            }
        }

        /// <summary>
        /// The table is added to a new DataSet, which fails if it already belongs to another
        /// DataSet.
        /// </summary>
        public static BindingSource CreateBs(DataTable dt_, string dsName)
        {
            var ds = new DataSet(dsName);
            ds.Tables.Add(dt_);

            var bs = new BindingSource();
            bs.DataSource = ds;
            bs.DataMember = dt_.TableName;
            return bs;
        }

        /// <summary>
        /// Entries in firstEntries come before the original items, so defaults appear at the top of
        /// the list.
        /// </summary>
        public static BindingSource MakeBs<T>(List <T >originalList, List<T> firstEntries)
        {
            DataTable dt;
            if (firstEntries.Count == 0)
            {
                dt = originalList.ToDataTable("");
            }
            else
            {
                List<T> sortedList = firstEntries.Concat(originalList).ToList();
                dt = sortedList.ToDataTable("");
            }

            BindingSource bs = new BindingSource();
            bs.DataSource = dt;
            return bs;
        }
    }
}
