/*
 * Moves items between a source list and a destination list, each shown in a sorted list box and
 * backed by a private list that pairs the display string with a caller object. Items are matched
 * by display string throughout, so with duplicate strings the first match is the one moved or
 * reported. initializeControl creates the backing lists and must run before any other public
 * method. Single moves by button or double-click raise a cancellable Before event, then an On
 * event carrying the moved object, while bulk moves and the public add methods raise none.
 * m_Current is a separate store shown in neither list box.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using System.ComponentModel;

namespace xWidgets
{
	[ToolboxItem(true)]
	[Description("Add/Remove items from Source to/from Destination")]
	public partial class AddRemoveItems : UserControl
	{
		#region OnEvents
		/// <summary>
		/// Raised only from the single-item add path, after the move has been made.
		/// </summary>
		public event EventHandler<myEventArgs> OnAddToDestination;
		public event EventHandler<myCancelEventArgs> BeforeAddToDestination;
		public event EventHandler<myEventArgs> OnRemoveFromDestination;
		public event EventHandler<myCancelEventArgs> BeforeRemoveFromDestination;
		#endregion
		#region Objects
		/// <summary>
		/// Source, Destination and Current each pair a list-box string with the caller's object so
		/// that the Get methods can return the objects.
		/// </summary>
		private class Source
		{
			public string item;
			public object obj;
			public Source(string item_, object obj_) { item = item_; obj = obj_; }
		}
		private class Destination
		{
			public string item;
			public object obj;
			public Destination(string item_, object obj_) { item = item_; obj = obj_; }
		}
		private class Current
		{
			public string item;
			public object obj;
			public Current(string item_, object obj_) { item = item_; obj = obj_; }
		}
		private List<Source> m_Source;
		private List<Destination> m_Dest;
		private List<Current> m_Current;
		#endregion
		#region Public Methods
		public class myEventArgs : EventArgs
		{
			public string item;
			public object obj;
			public myEventArgs() { }
		}
		public class myCancelEventArgs : CancelEventArgs
		{
			public string item;
			public myCancelEventArgs() { }
		}
		public AddRemoveItems()
		{
			InitializeComponent();
		}
		/// <summary>
		/// An empty title leaves the title label as it was, so a title shown by an earlier call
		/// stays visible.
		/// </summary>
		public void initializeControl(string sourceHeader_, string destinationHeader_, string title = "")
		{
			lbl_FromHeader.Text = sourceHeader_;
			lbl_ToHeader.Text = destinationHeader_;
			if (title != "")
			{
				lbl_Title.Text = title;
				lbl_Title.Visible = true;
			}
			lb_From.Items.Clear();
			m_Source = new List<Source>();
			lb_To.Items.Clear();
			m_Dest = new List<Destination>();
			m_Current = new List<Current>();
		}
		public void Clear()
		{
			lb_From.Items.Clear();
			lb_To.Items.Clear();
			m_Source.Clear();
			m_Dest.Clear();
			m_Current.Clear();
		}
		/// <summary>
		/// Destination entries are dropped, not returned to the source side.
		/// </summary>
		public void ClearDestination()
		{
			lb_To.Items.Clear();
			m_Dest.Clear();
		}
		/// <summary>
		/// Adds to the destination even when the string is not in the source, then removes the
		/// first source entry with the same string if there is one.
		/// </summary>
		public void AddToDestination(string item, object obj_)
		{
			lb_To.Items.Add(item);
			m_Dest.Add(new Destination(item, obj_));
			RemoveFromSource(item);
		}
		public List<object> GetDestination()
		{
			List<object> destination = new List<object>();
			foreach (Destination item in m_Dest)
			{
				destination.Add(item.obj);
			}
			return destination;
		}
		public List<object> GetSource()
		{
			List<object> destination = new List<object>();
			foreach (Source item in m_Source)
			{
				destination.Add(item.obj);
			}
			return destination;
		}
		public void AddToSource(string item, object obj_)
		{
			lb_From.Items.Add(item);
			m_Source.Add(new Source(item, obj_));
		}
		/// <summary>
		/// Only recorded for GetCurrent; no list box changes and no move touches this list.
		/// </summary>
		public void AddToCurrent(string item, object obj_)
		{
			m_Current.Add(new Current(item, obj_));
		}
		public List<object> GetCurrent()
		{
			List<object> current = new List<object>();
			foreach (Current item in m_Current)
			{
				current.Add(item.obj);
			}
			return current;
		}
		/// <summary>
		/// Hides only the bulk buttons; single moves and double-click still work.
		/// </summary>
		public void EnableAll(bool enableAll)
		{
			btn_AddAll.Visible = enableAll;
			btn_RemoveAll.Visible = enableAll;
		}
		#endregion
		#region EventHandlers
		private void btn_Add_Click(object sender, EventArgs e)
		{
			if (lb_From.Items.Count == 0) return;
			// Get selected items
			object item = lb_From.SelectedItem;
			if (item == null)
				return;

			// The cast assumes every list-box item is a string, as all the add methods insert.
			myCancelEventArgs args = new myCancelEventArgs() { item = (string)item };
			if (BeforeAddToDestination != null)
			{
				BeforeAddToDestination(this, args);
				if (args.Cancel)
					return;
			}
			Add((string)item);

			// The object is looked up by display string after the move, so duplicate strings
			// report the first matching destination entry.
			Destination destination = m_Dest.Find(d => d.item == (string)item);
			myEventArgs args2 = new myEventArgs() { item = (string)item, obj = destination.obj };
			if (OnAddToDestination != null)
				OnAddToDestination(this, args2);
		}
		private void Add(string item)
		{
			// When no source entry matches, nothing changes on either side.
			Source source = m_Source.Find(s => s.item == item);
			if (source != null)
			{
				m_Dest.Add(new Destination(source.item, source.obj));
				m_Source.Remove(source);

				lb_To.Items.Add(item);
				lb_From.Items.Remove(item);
			}
		}
		private void btn_AddAll_Click(object sender, EventArgs e)
		{
			// The items are copied first because Add removes from lb_From.Items, and changing a
			// collection while enumerating it would throw.
			List<string> lista = lb_From.Items.Cast<string>().ToList();
			foreach (string item in lista)
			{
				Add(item);
			}
		}
		private void Btn_Remove_Click(object sender, EventArgs e)
		{
			if (lb_To.Items.Count == 0) return;
			// Get selected items
			object item = lb_To.SelectedItem;
			if (item == null)
				return;
			
			// Captured before Remove runs, because Remove deletes this entry and a lookup
			// afterwards would find nothing.
			Destination destination = m_Dest.Find(d => d.item == (string)item);

			myCancelEventArgs args = new myCancelEventArgs() { item = (string)item };
			if (BeforeRemoveFromDestination != null)
			{
				BeforeRemoveFromDestination(this, args);
				if (args.Cancel)
					return;
			}
			Remove((string)item);
			myEventArgs args2 = new myEventArgs() { item = (string)item, obj = destination.obj };
			if (OnRemoveFromDestination != null)
				OnRemoveFromDestination(this, args2);
		}
		private void RemoveFromSource(string itm)
		{
			Source source = m_Source.Find(s => s.item == itm);
			if (source != null)
			{
				m_Source.Remove(source);
				lb_From.Items.Remove(itm);
			}
		}
		private void Remove(string item)
		{
			Destination dest = m_Dest.Find(d => d.item == item);
			if (dest != null)
			{
				m_Dest.Remove(dest);
				m_Source.Add(new Source(dest.item, dest.obj));

				lb_To.Items.Remove(item);
				lb_From.Items.Add(item);
			}
		}
		private void btn_RemoveAll_Click(object sender, EventArgs e)
		{
			List<string> lista = lb_To.Items.Cast<string>().ToList();
			foreach (string item in lista)
			{
				Remove(item);
			}
		}
		private void lb_From_DoubleClick(object sender, EventArgs e)
		{
			btn_Add_Click(sender, EventArgs.Empty);
		}

		private void lb_To_DoubleClick(object sender, EventArgs e)
		{
			Btn_Remove_Click(sender, EventArgs.Empty);
		}
		#endregion
	}
}
