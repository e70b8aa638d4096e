namespace xWidgets
{
	partial class AddRemoveItems
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		private void InitializeComponent()
		{
			this.lbl_ToHeader = new System.Windows.Forms.Label();
			this.lbl_FromHeader = new System.Windows.Forms.Label();
			this.btn_AddAll = new System.Windows.Forms.Button();
			this.btn_RemoveAll = new System.Windows.Forms.Button();
			this.Btn_Remove = new System.Windows.Forms.Button();
			this.btn_Add = new System.Windows.Forms.Button();
			this.lb_To = new System.Windows.Forms.ListBox();
			this.lb_From = new System.Windows.Forms.ListBox();
			this.lbl_Title = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// lbl_ToHeader
			// 
			this.lbl_ToHeader.AutoSize = true;
			this.lbl_ToHeader.Location = new System.Drawing.Point(393, 30);
			this.lbl_ToHeader.Name = "lbl_ToHeader";
			this.lbl_ToHeader.Size = new System.Drawing.Size(35, 13);
			this.lbl_ToHeader.TabIndex = 23;
			this.lbl_ToHeader.Text = "label1";
			// 
			// lbl_FromHeader
			// 
			this.lbl_FromHeader.AutoSize = true;
			this.lbl_FromHeader.Location = new System.Drawing.Point(7, 30);
			this.lbl_FromHeader.Name = "lbl_FromHeader";
			this.lbl_FromHeader.Size = new System.Drawing.Size(35, 13);
			this.lbl_FromHeader.TabIndex = 22;
			this.lbl_FromHeader.Text = "label1";
			// 
			// btn_AddAll
			// 
			this.btn_AddAll.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.btn_AddAll.Location = new System.Drawing.Point(238, 93);
			this.btn_AddAll.Name = "btn_AddAll";
			this.btn_AddAll.Size = new System.Drawing.Size(65, 28);
			this.btn_AddAll.TabIndex = 21;
			this.btn_AddAll.Text = ">>";
			this.btn_AddAll.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			this.btn_AddAll.UseVisualStyleBackColor = true;
			this.btn_AddAll.Click += new System.EventHandler(this.btn_AddAll_Click);
			// 
			// btn_RemoveAll
			// 
			this.btn_RemoveAll.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.btn_RemoveAll.Location = new System.Drawing.Point(314, 159);
			this.btn_RemoveAll.Name = "btn_RemoveAll";
			this.btn_RemoveAll.Size = new System.Drawing.Size(65, 28);
			this.btn_RemoveAll.TabIndex = 20;
			this.btn_RemoveAll.Text = "<<";
			this.btn_RemoveAll.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			this.btn_RemoveAll.UseVisualStyleBackColor = true;
			this.btn_RemoveAll.Click += new System.EventHandler(this.btn_RemoveAll_Click);
			// 
			// Btn_Remove
			// 
			this.Btn_Remove.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.Btn_Remove.Location = new System.Drawing.Point(314, 125);
			this.Btn_Remove.Name = "Btn_Remove";
			this.Btn_Remove.Size = new System.Drawing.Size(65, 28);
			this.Btn_Remove.TabIndex = 19;
			this.Btn_Remove.Text = "<";
			this.Btn_Remove.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			this.Btn_Remove.UseVisualStyleBackColor = true;
			this.Btn_Remove.Click += new System.EventHandler(this.Btn_Remove_Click);
			// 
			// btn_Add
			// 
			this.btn_Add.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.btn_Add.Location = new System.Drawing.Point(238, 59);
			this.btn_Add.Name = "btn_Add";
			this.btn_Add.Size = new System.Drawing.Size(65, 28);
			this.btn_Add.TabIndex = 18;
			this.btn_Add.Text = ">";
			this.btn_Add.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			this.btn_Add.UseVisualStyleBackColor = true;
			this.btn_Add.Click += new System.EventHandler(this.btn_Add_Click);
			// 
			// lb_To
			// 
			this.lb_To.FormattingEnabled = true;
			this.lb_To.Location = new System.Drawing.Point(396, 46);
			this.lb_To.Name = "lb_To";
			this.lb_To.Size = new System.Drawing.Size(218, 264);
			this.lb_To.Sorted = true;
			this.lb_To.TabIndex = 17;
			this.lb_To.DoubleClick += new System.EventHandler(this.lb_To_DoubleClick);
			// 
			// lb_From
			// 
			this.lb_From.FormattingEnabled = true;
			this.lb_From.Location = new System.Drawing.Point(10, 46);
			this.lb_From.Name = "lb_From";
			this.lb_From.Size = new System.Drawing.Size(218, 264);
			this.lb_From.Sorted = true;
			this.lb_From.TabIndex = 16;
			this.lb_From.DoubleClick += new System.EventHandler(this.lb_From_DoubleClick);
			// 
			// lbl_Title
			// 
			this.lbl_Title.AutoSize = true;
			this.lbl_Title.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lbl_Title.Location = new System.Drawing.Point(7, 12);
			this.lbl_Title.Name = "lbl_Title";
			this.lbl_Title.Size = new System.Drawing.Size(41, 13);
			this.lbl_Title.TabIndex = 24;
			this.lbl_Title.Text = "label1";
			this.lbl_Title.Visible = false;
			// 
			// AddRemoveItems
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.lbl_Title);
			this.Controls.Add(this.lbl_ToHeader);
			this.Controls.Add(this.lbl_FromHeader);
			this.Controls.Add(this.btn_AddAll);
			this.Controls.Add(this.btn_RemoveAll);
			this.Controls.Add(this.Btn_Remove);
			this.Controls.Add(this.btn_Add);
			this.Controls.Add(this.lb_To);
			this.Controls.Add(this.lb_From);
			this.Name = "AddRemoveItems";
			this.Size = new System.Drawing.Size(625, 317);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		private System.Windows.Forms.Label lbl_ToHeader;
		private System.Windows.Forms.Label lbl_FromHeader;
		private System.Windows.Forms.Button btn_AddAll;
		private System.Windows.Forms.Button btn_RemoveAll;
		private System.Windows.Forms.Button Btn_Remove;
		private System.Windows.Forms.Button btn_Add;
		private System.Windows.Forms.ListBox lb_To;
		private System.Windows.Forms.ListBox lb_From;
		private System.Windows.Forms.Label lbl_Title;
	}
}
