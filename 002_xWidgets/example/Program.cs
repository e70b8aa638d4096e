// Example: each xWidgets control on one form, set up as a caller would.
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using xWidgets;

namespace xWidgetsExample
{
    /// <summary>
    /// Row type for the physician list; Id, Code and Name are the property names that the ExCb
    /// below binds as value, drop-down columns and display text.
    /// </summary>
    public class Physician
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
    }

    static class Program
    {
        /// <summary>
        /// Windows Forms controls need a single-threaded apartment on the thread that creates them.
        /// </summary>
        [STAThread]
        static void Main()
        {
            var form = new Form { Text = "xWidgets example", ClientSize = new Size(760, 500) };

            var addRemove = new AddRemoveItems { Location = new Point(10, 10) };
            form.Controls.Add(addRemove);
            addRemove.initializeControl("Available tests", "Chosen tests", "Tests");
            foreach (string test in new[] { "GLU", "NA", "K", "CL" })
                addRemove.AddToSource(test, test);
            addRemove.AddToDestination("NA", "NA");

            // Object initializers assign in the written order, so DateFormat is in place before
            // Text is set.
            var date = new ExMaskedTextBox { Location = new Point(10, 390), DateFormat = "MM/DD/YYYY", Text = "12/25/1990" };
            form.Controls.Add(date);

            var physicians = new GenericComboBoxEx { Location = new Point(150, 390), Width = 200 };
            form.Controls.Add(physicians);
            var list = new List<Physician> { new Physician { Id = 1, Code = "SM", Name = "Smith" }, new Physician { Id = 2, Code = "JO", Name = "Jones" } };
            // A one-row list with Id -1 and the text (none), passed to MakeBs beside the
            // physicians; the same -1 is the only entry in Opts.
            var first = new List<Physician> { new Physician { Id = -1, Code = "", Name = "(none)" } };
            ModelBs.SetComboEx(physicians, new ExCb { DisplayMember = "Name", ValueMember = "Id", DropDownColumns = "Code,Name", Bs = ModelBs.MakeBs(list, first), Opts = new List<int> { -1 } });
            // 2 is the Id of the Jones row, and Id is the column named as ValueMember.
            physicians.Set(2);

            var locations = new LocationComboBoxEx { Location = new Point(370, 390), Width = 200 };
            form.Controls.Add(locations);
            var table = new DataTable("Locations");
            table.Columns.Add("Id", typeof(int));
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("FacilityId", typeof(int));
            table.Rows.Add(1, "Ward A", 1);
            table.Rows.Add(2, "Ward B", 2);
            // The rows carry FacilityId 1, 2 and -1, while the combo gets a FacilityId of 1 and a
            // FacilityCol that names this column.
            table.Rows.Add(3, "Lab", -1);
            ModelBs.SetComboEx(locations, new ExCb { DisplayMember = "Name", ValueMember = "Id", FacilityId = 1, FacilityCol = "FacilityId", Bs = ModelBs.CreateBs(table, "Locations"), Opts = new List<int>() });
            locations.Filter();

            var tests = new ListBoxTests { Location = new Point(590, 390), Size = new Size(150, 100) };
            form.Controls.Add(tests);
            tests.SetDataSource(new List<object> { "GLU", "NA", "K" });

            // numericTextBox's OnTextChanged keeps only digits, so 12a3 becomes 123; Maximum stays
            // 0, so no upper bound applies.
            var number = new numericTextBox { Location = new Point(10, 430), Text = "12a3" };
            form.Controls.Add(number);

            Application.Run(form);
        }
    }
}
