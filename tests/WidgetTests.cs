/*
 * Drives widget controls through their public methods and through their child buttons, and asserts
 * the lists, texts and values they end with. Each test builds its data, hands a fresh control to
 * OnForm and does all its work inside the body, so the form is disposed once the body returns.
 * Physician serves as the row type for the combo box tests, both as a list and as a DataTable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using xEngine.Framework;
using xLab.Enums;
using xWidgets;
using Xunit;

namespace Tests
{
    public class WidgetTests
    {
        public class Physician
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public int? FacilityId { get; set; }
        }

        /// <summary>
        /// Runs the body on the window thread with the control on a shown form, then closes it.
        /// </summary>
        private static void OnForm<T>(T control, Action<T> body) where T : Control => Ui.Run(() =>
        {
            using (var form = new Form())
            {
                // Adding the control to a form gives it the parent that the masked box test casts
                // to Form to call ValidateChildren.
                form.Controls.Add(control);
                form.Show();
                body(control);
            }
        });

        [Fact]
        public void AddRemoveItemsMovesItemsWithVetoAndEvents()
        {
            OnForm(new AddRemoveItems(), items =>
            {
                items.initializeControl("From", "To");
                foreach (string test in new[] { "GLU", "NA", "K" })
                    items.AddToSource(test, test.ToLower());
                var events = new List<string>();
                // Vetoing K means only NA reaches the destination in the loop below; the veto is
                // keyed on the shown text, while the add and remove events carry the lower-case
                // object.
                items.BeforeAddToDestination += (s, e) => e.Cancel = e.item == "K";
                items.OnAddToDestination += (s, e) => events.Add("add " + e.obj);
                items.OnRemoveFromDestination += (s, e) => events.Add("remove " + e.obj);
                // Child controls are found by name, searching nested controls, so renaming them
                // inside AddRemoveItems breaks these lookups.
                var from = (ListBox)items.Controls.Find("lb_From", true)[0];
                var to = (ListBox)items.Controls.Find("lb_To", true)[0];
                var add = (Button)items.Controls.Find("btn_Add", true)[0];

                foreach (string test in new[] { "NA", "K" })
                {
                    from.SelectedItem = test;
                    add.PerformClick();
                }
                // GetDestination returns the objects, not the shown texts: NA was added with the
                // object "na".
                Assert.Equal(new object[] { "na" }, items.GetDestination());
                // Selection works on the shown text NA, while the remove event reports the object
                // na.
                to.SelectedItem = "NA";
                ((Button)items.Controls.Find("Btn_Remove", true)[0]).PerformClick();
                Assert.Equal(new[] { "add na", "remove na" }, events);

                ((Button)items.Controls.Find("btn_AddAll", true)[0]).PerformClick();
                // Add-all moves GLU, NA and K, with K included despite the veto, as the count of
                // three shows.
                Assert.Empty(items.GetSource());
                Assert.Equal(3, items.GetDestination().Count);
                ((Button)items.Controls.Find("btn_RemoveAll", true)[0]).PerformClick();
                Assert.Empty(items.GetDestination());
                // The bulk buttons add no events, so the list still holds only the single add and
                // the single remove.
                Assert.Equal(2, events.Count);
            });
        }

        [Fact]
        public void ExMaskedTextBoxValidatesOnLeavingAndReadsTheDate()
        {
            OnForm(new ExMaskedTextBox { DateFormat = "MM/DD/YYYY" }, box =>
            {
                // Each text is checked in order, and the last, a valid past date, expects an empty
                // error. The future date is built from today with the invariant culture, so its
                // separators are slashes whatever the machine's culture.
                var cases = new Dictionary<string, string>
                {
                    { "", "You must enter a date" },
                    { "13/45/2000", "Invalid Date Format" },
                    { DateTime.Today.AddYears(1).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), "A future Date is not allowed" },
                    { "01/01/1850", "Date is older than 120 years" },
                    { "12/25/1990", "" }
                };
                foreach (var c in cases)
                {
                    box.Text = c.Key;
                    ((Form)box.Parent).ValidateChildren();
                    Assert.Equal(c.Value, box.ValidationError);
                }
                // DateFormat MM/DD/YYYY gives the digit mask 00/00/0000, and NoMask drops the
                // slashes from 12/25/1990.
                Assert.Equal("00/00/0000", box.Mask);
                Assert.Equal("12251990", box.NoMask());
                var format = new DateTimeFormatInfo { ShortDatePattern = "MM/dd/yyyy" };
                Assert.Equal(new DateTime(1990, 12, 25), box.ToDate(format));
            });
        }

        [Fact]
        public void GenericComboBoxBoundByModelBsFiltersSetsAndGets()
        {
            var list = new List<Physician> { new Physician { Id = 1, Name = "Smith" }, new Physician { Id = 2, Name = "Smart" }, new Physician { Id = 3, Name = "O'Neil" } };
            // A leading (none) entry with the id eBS_INVALID, which together with the three
            // physicians makes the four items asserted below.
            var first = new List<Physician> { new Physician { Id = (int)eBsAdditions.eBS_INVALID, Name = "(none)" } };
            OnForm(new GenericComboBoxEx(), box =>
            {
                ModelBs.SetComboEx(box, new ExCb { DisplayMember = "Name", ValueMember = "Id", Bs = ModelBs.MakeBs(list, first), Opts = new List<int> { -1 } });
                Assert.Equal(4, box.Items.Count);

                // With the flag true, Sm matches Smith and Smart, leaving two items; the call
                // below with the flag false and both a name and an id leaves O'Neil alone.
                box.Filter(new List<SelectFilterItems> { new SelectFilterItems { ColumnName = "Name", Value = "Sm" } }, true);
                Assert.Equal(2, box.Items.Count);
                box.Filter(new List<SelectFilterItems> { new SelectFilterItems { ColumnName = "Name", Value = "O'Neil" }, new SelectFilterItems { ColumnName = "Id", Value = 3 } }, false);
                Assert.Single(box.Items);
                // FilterBy returns the count of matching items, one for id 2.
                Assert.Equal(1, box.FilterBy("Id", 2));
                box.Filter();

                // Filter with no arguments runs before this Set, which must find Smart by its
                // value 2.
                box.Set(2);
                Assert.Equal(2, box.Get());
                Assert.Equal("Smart", box.SelectedRow["Name"]);
                // A null value clears the choice: Get gives null and GetSelected gives -1.
                box.Set(null);
                Assert.Null(box.Get());
                Assert.Equal(-1, box.GetSelected());
            });
        }

        [Fact]
        public void LocationComboBoxFiltersByFacility()
        {
            // The test expects rows with facility -1 to pass the facility filter: facility 1 keeps
            // ids 1 and 3, so Filter returns 2, and a null FacilityId keeps all three.
            var table = new List<Physician> { new Physician { Id = 1, FacilityId = 1 }, new Physician { Id = 2, FacilityId = 2 }, new Physician { Id = 3, FacilityId = -1 } }.ToDataTable("Locations");
            OnForm(new PhysicianComboBoxEx(), box =>
            {
                ModelBs.SetComboEx(box, new ExCb { DisplayMember = "Name", ValueMember = "Id", FacilityId = 1, FacilityCol = "FacilityId", Bs = ModelBs.CreateBs(table, "ds"), Opts = new List<int>() });
                Assert.Equal(2, box.Filter());
                box.FacilityId = null;
                Assert.Equal(3, box.Filter());
                box.Set(3);
                Assert.Equal(3, box.GetSelected());
                // SetOptions reuses the box's own BindingSource, and Set(null) afterwards must
                // still leave no row selected.
                box.SetOptions(new ExCb { DisplayMember = "Name", ValueMember = "Id", Bs = (BindingSource)box.DataSource });
                box.Set(null);
                Assert.Equal(-1, box.SelectedIndex);
            });
        }

        [Fact]
        public void ListBoxTestsShowsTheListHandedIn()
        {
            OnForm(new ListBoxTests(), box =>
            {
                box.SetDataSource(new List<object> { "GLU", "NA" });
                Assert.Equal(new[] { "GLU", "NA" }, box.Items.Cast<object>());
            });
        }

        [Fact]
        public void NumericTextBoxTakesDigitsOnly()
        {
            OnForm(new numericTextBox(), box =>
            {
                // An empty box has a null Value; letters among the digits are dropped, so 12a3
                // reads 123.
                Assert.Null(box.Value);
                box.Text = "12a3";
                Assert.Equal("123", box.Text);
                Assert.Equal(123, box.Value);
                // Maximum caps Value, so 99 reads as 50.
                box.Maximum = 50;
                box.Text = "99";
                Assert.Equal(50, box.Value);
            });
        }
    }
}
