/*
 * Helpers that configure the project's combo boxes from an ExCb and build BindingSources from
 * tables or lists. SetComboEx applies the same settings to each supported control type and binds
 * the data after the display and value members. CreateBs binds through a named DataSet and a
 * DataMember. MakeBs binds a DataTable directly, optionally with extra rows placed first.
 */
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
        public static void SetComboEx(object item,ExCb opts,AutoCompleteMode autoComplete = AutoCompleteMode.SuggestAppend)
        {
            // Exact runtime types are matched, so subclasses of these controls and any other
            // object fall through with nothing set.
            if (item.GetType()==typeof(GenericComboBoxEx))
            {
                GenericComboBoxEx cbGeneric = (GenericComboBoxEx)item;
                cbGeneric.AutoCompleteMode = autoComplete;
                // The autoComplete argument applies only to this branch; the other branches always
                // use SuggestAppend.
                if (autoComplete != AutoCompleteMode.None)
                    cbGeneric.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
                cbGeneric.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
                // The row handler is detached while the data source changes, so binding does not
                // run it, and is reattached at the end. On a control built without opts, this
                // reattachment is its first subscription.
                cbGeneric.DisableSelectedIndexChanged();
                cbGeneric.DisplayMember = opts.DisplayMember;
                cbGeneric.ValueMember = opts.ValueMember;
                cbGeneric.DropDownColumns = opts.DropDownColumns;
                cbGeneric.DropDownColumnsHeaders = opts.DropDownColumnsHeaders;
                cbGeneric.FacilityId = opts.FacilityId;
                cbGeneric.FacilityColumn = opts.FacilityCol;
                // Assigns the same list instance, so later changes to opts.Opts show in the
                // control.
                cbGeneric.Opts=opts.Opts;
                cbGeneric.DataSource = opts.Bs;
                cbGeneric.FormattingEnabled = true;
                cbGeneric.EnableSelectedIndexChanged();
            }
            else if (item.GetType() == typeof(LocationComboBoxEx))
            {
                LocationComboBoxEx cbLocation = (LocationComboBoxEx)item;
                cbLocation.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
                cbLocation.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
                cbLocation.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
                cbLocation.DisplayMember = opts.DisplayMember;
                cbLocation.ValueMember = opts.ValueMember;
                cbLocation.DropDownColumns = opts.DropDownColumns;
                cbLocation.DropDownColumnsHeaders = opts.DropDownColumnsHeaders;
                cbLocation.FacilityId = opts.FacilityId;
                cbLocation.FacilityColumn = opts.FacilityCol;
                cbLocation.Opts=opts.Opts;
                cbLocation.DataSource = opts.Bs;
                cbLocation.FormattingEnabled = true;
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

        public static BindingSource CreateBs(DataTable dt_, string dsName)
        {
            var ds = new DataSet(dsName);
            // A DataTable can belong to only one DataSet, so a table already in another set makes
            // Add throw.
            ds.Tables.Add(dt_);

            var bs = new BindingSource();
            bs.DataSource = ds;
            // DataMember selects the added table by its name inside the set.
            bs.DataMember = dt_.TableName;
            return bs;
        }

        public static BindingSource MakeBs<T>(List <T >originalList, List<T> firstEntries)
        {
            DataTable dt;
            if (firstEntries.Count == 0)
            {
                dt = originalList.ToDataTable("");
            }
            else
            {
                // firstEntries go ahead of the list, e.g. [All] and [A, B] give [All, A, B].
                List<T> sortedList = firstEntries.Concat(originalList).ToList();
                dt = sortedList.ToDataTable("");
            }

            BindingSource bs = new BindingSource();
            bs.DataSource = dt;
            return bs;
        }
    }
}
