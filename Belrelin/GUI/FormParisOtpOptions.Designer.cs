using System.Windows.Forms;

namespace Belrelin.GUI
{
    partial class FormParisOtpOptions
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.item_table = new TableLayoutPanel();
            this.tableLayoutPanel2 = new TableLayoutPanel();
            this.tableLayoutPanel3 = new TableLayoutPanel();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            tableLayoutPanel2.SuspendLayout();
            tableLayoutPanel3.SuspendLayout();
            this.SuspendLayout();


            this.item_table.AutoScroll = true;
            this.item_table.ColumnCount = 1;
            this.item_table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.item_table.Dock = DockStyle.Fill;
            this.item_table.Location = new System.Drawing.Point(0, 0);
            this.item_table.Margin = new Padding(0);
            this.item_table.Name = "item_table";
            this.item_table.RowCount = 1;
            this.item_table.RowStyles.Add(new RowStyle());
            this.item_table.RowStyles.Add(new RowStyle());
            this.item_table.RowStyles.Add(new RowStyle());
            this.item_table.RowStyles.Add(new RowStyle());
            this.item_table.RowStyles.Add(new RowStyle());
            this.item_table.RowStyles.Add(new RowStyle());
            this.item_table.RowStyles.Add(new RowStyle());
            this.item_table.RowStyles.Add(new RowStyle());
            this.item_table.RowStyles.Add(new RowStyle());
            this.item_table.RowStyles.Add(new RowStyle());
            this.item_table.Size = new System.Drawing.Size(784, 276);
            this.item_table.TabIndex = 0;


            this.tableLayoutPanel2.ColumnCount = 1;
            this.tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel2.Controls.Add(this.item_table, 0, 0);
            this.tableLayoutPanel2.Controls.Add(this.tableLayoutPanel3, 0, 1);
            this.tableLayoutPanel2.Dock = DockStyle.Fill;
            this.tableLayoutPanel2.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 2;
            this.tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel2.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel2.Size = new System.Drawing.Size(784, 311);
            this.tableLayoutPanel2.TabIndex = 1;


            this.tableLayoutPanel3.AutoSize = true;
            this.tableLayoutPanel3.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.tableLayoutPanel3.ColumnCount = 2;
            this.tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel3.Controls.Add(this.btnOK, 0, 0);
            this.tableLayoutPanel3.Controls.Add(this.btnCancel, 1, 0);
            this.tableLayoutPanel3.Dock = DockStyle.Right;
            this.tableLayoutPanel3.Location = new System.Drawing.Point(619, 279);
            this.tableLayoutPanel3.Name = "tableLayoutPanel3";
            this.tableLayoutPanel3.RowCount = 1;
            this.tableLayoutPanel3.RowStyles.Add(new RowStyle());
            this.tableLayoutPanel3.Size = new System.Drawing.Size(162, 29);
            this.tableLayoutPanel3.TabIndex = 1;

            this.btnOK.Location = new System.Drawing.Point(3, 3);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 0;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);


            this.btnCancel.Location = new System.Drawing.Point(84, 3);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 0;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);


            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(784, 311);
            this.Controls.Add(this.tableLayoutPanel2);
            this.Name = "FormParisOtpOptions";
            this.Text = "FormParisOtpOptions";

            tableLayoutPanel2.ResumeLayout(false);
            tableLayoutPanel2.PerformLayout();
            tableLayoutPanel3.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
