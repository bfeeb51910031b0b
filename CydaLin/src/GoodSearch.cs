/*
 * A search dialog that lists goods from the database and lets the user pick one, leaving its
 * Ean_Code value in EanCode for the caller to read after the form closes. On Load the connection,
 * command and table are created, and FilldgGoods runs once with the filter boxes empty. After
 * that, the Start button and leaving any of the three filter boxes run the search again. Each fill
 * rebinds the grid to a fresh DataTable, so SetDataGridCol follows it to relabel the columns.
 * Double-clicking a row or pressing OK goes through DoSelect, which closes the form whether or not
 * a row was picked.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;

namespace CydaLin
{
    /// <summary>
    /// فرم جستجوی کالا
    /// </summary>
    public class GoodSearch : Form
    {
        /// <summary>
        /// مجموعه داده های محصولات
        /// </summary>
        private DataTable DtGoods { get; set; }

        /// <summary>
        /// _myCommand is replaced by a new SqlCommand on each fill, so parameters from an earlier
        /// search are not carried over. _myConnection is made once in GoodSearch_Load and disposed
        /// in Dispose.
        /// </summary>
        private SqlCommand _myCommand;
        private SqlConnection _myConnection;

        private IContainer components;
        private GroupBox groupBox1;
        private GroupBox groupBox2;
        private DataGridView dgGoods;
        private GroupBox groupBox3;
        private TextBox txtName;
        private TextBox txtSpecCode;
        private TextBox txtEANCode;
        private Label label3;
        private Label label2;
        private Label label1;
        private Button btnOk;
        private Button btnExit;
        private Button btnStart;

        /// <summary>
        /// سازنده کلاس جستجوی کالا
        /// </summary>
        public GoodSearch()
        {
            InitializeComponent();
        }

        /// <summary>
        /// برای ذخیره کد ای ین محصول
        /// </summary>
        public string EanCode { get; set; }

        /// <summary>
        /// FilldgGoods uses _myConnection, so the connection has to be created before the first
        /// fill. An error raised while building these objects, such as reading the connection
        /// string, is shown in a message box instead of stopping the form.
        /// </summary>
        private void GoodSearch_Load(object sender, EventArgs e)
        {
            try
            {
                _myConnection = new SqlConnection(Tools.ConnectionString);
                _myCommand = new SqlCommand();
                DtGoods = new DataTable();
                FilldgGoods();
                SetDataGridCol();
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message);
            }
        }

        private void SetDataGridCol()
        {
            // Columns are looked up by the names the stored procedure returns, and the null checks
            // skip any that are absent. Price stays in the table but is hidden from view.
            if (dgGoods.Columns.Count > 0)
            {
                var colec = dgGoods.Columns["Ean_Code"];
                if (colec != null) colec.HeaderText = "کد کالا";

                colec = dgGoods.Columns["Spec_Code"];
                if (colec != null) colec.HeaderText = "کد معادل";

                colec = dgGoods.Columns["Name"];
                if (colec != null) colec.HeaderText = "نام کالا";
                if (colec != null) colec.Width = 200;

                colec = dgGoods.Columns["UnitName"];
                if (colec != null) colec.HeaderText = "واحد کالا";
                if (colec != null) colec.Width = 150;

                colec = dgGoods.Columns["Stock"];
                if (colec != null) colec.HeaderText = "موجودی";
                if (colec != null) colec.Width = 80;

                colec = dgGoods.Columns["Price"];
                if (colec != null) colec.Visible = false;
            }

            // Alternate rows get a pale blue background; this style is applied even when the grid
            // has no columns.
            DataGridViewCellStyle dtStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(240, 245, 255) };
            dgGoods.AlternatingRowsDefaultCellStyle = dtStyle;
        }

        private void dgGoods_CellMouseDoubleClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            DoSelect();
        }

        private void DoSelect()
        {
            try
            {
                // EanCode is set only when the grid has rows and one is selected. Otherwise it
                // keeps its earlier value, which is null on a new form.
                if (dgGoods.Rows.Count > 0)
                {
                    if (dgGoods.SelectedRows.Count > 0)
                    {
                        if (dgGoods.CurrentRow != null)
                        {
                            EanCode = dgGoods.SelectedRows[0].Cells["Ean_Code"].Value.ToString();
                        }
                    }
                }

                // Close runs in both cases, so OK with nothing selected acts like Exit.
                Close();
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message);
            }
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            DoSelect();
        }

        private void btnExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btnStart_Click(object sender, EventArgs e)
        {
            FilldgGoods();
        }

        private void FilldgGoods()
        {
            try
            {
                // Closing an open connection first lets a new search start even if an earlier one
                // left the connection open.
                if (_myConnection.State == ConnectionState.Open)
                {
                    _myConnection.Close();
                }
                _myCommand = new SqlCommand();
                // The connection string comes from Tools on each fill; Tools caches it after the
                // first read.
                _myConnection.ConnectionString = Tools.ConnectionString;
                _myCommand.CommandText = "sp_tblGoods_SelectAll";
                _myCommand.CommandType = CommandType.StoredProcedure;
                _myCommand.Connection = _myConnection;
                _myConnection.Open();

                // Each filter is the trimmed text of its box, so an empty box sends an empty
                // string rather than DBNull.
                SqlParameter selectParameter = new SqlParameter("@Select", SqlDbType.NVarChar, 250) { Value = "Select Top 100 " },
                    eanCodeParameter = new SqlParameter("@Ean_Code", SqlDbType.NVarChar, 30) { Value = txtEANCode.Text.Trim() },
                    specCodeParameter = new SqlParameter("@Spec_Code", SqlDbType.NVarChar, 25) { Value = txtSpecCode.Text.Trim() },
                    nameParameter = new SqlParameter("@Name", SqlDbType.NVarChar, 255) { Value = txtName.Text.Trim() };


                _myCommand.Parameters.Add(selectParameter);
                _myCommand.Parameters.Add(eanCodeParameter);
                _myCommand.Parameters.Add(specCodeParameter);
                _myCommand.Parameters.Add(nameParameter);

                var dataAdapter = new SqlDataAdapter();
                dataAdapter.SelectCommand = _myCommand;

                // A new table each time keeps rows from the previous search from being appended to
                // the new result.
                DtGoods = new DataTable();

                dataAdapter.Fill(DtGoods);

                // The filled DataTable holds its rows without the connection, so the connection
                // can close before the grid is bound.
                _myConnection.Close();

                dgGoods.DataSource = DtGoods;
                // A new table gives the grid new columns, so their headers are set again.
                SetDataGridCol();
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message);
            }
        }

        /// <summary>
        /// Shared Leave handler for all three filter boxes, so moving focus out of any of them
        /// refreshes the list.
        /// </summary>
        private void txtSpecCode_Leave(object sender, EventArgs e)
        {
            FilldgGoods();
        }

        /// <summary>
        /// Shared KeyDown handler for the filter boxes. Enter moves focus to the next control in
        /// tab order, which raises Leave and so reruns the search.
        /// </summary>
        private void txtEANCode_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                SelectNextControl((Control)sender, true, true, true, true);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The connection is owned by this form and released with it.
            if (disposing && (_myConnection != null))
            {
                _myConnection.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.groupBox1 = new GroupBox();
            this.btnStart = new Button();
            this.txtName = new TextBox();
            this.txtSpecCode = new TextBox();
            this.txtEANCode = new TextBox();
            this.label3 = new Label();
            this.label2 = new Label();
            this.label1 = new Label();
            this.groupBox2 = new GroupBox();
            this.dgGoods = new DataGridView();
            this.groupBox3 = new GroupBox();
            this.btnOk = new Button();
            this.btnExit = new Button();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            ((ISupportInitialize)(this.dgGoods)).BeginInit();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.btnStart);
            this.groupBox1.Controls.Add(this.txtName);
            this.groupBox1.Controls.Add(this.txtSpecCode);
            this.groupBox1.Controls.Add(this.txtEANCode);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new Point(12, 6);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(700, 123);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "فیلتر";
            // 
            // btnStart
            // 
            this.btnStart.Location = new Point(6, 64);
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new Size(114, 45);
            this.btnStart.TabIndex = 3;
            this.btnStart.Text = "شروع جستجو";
            this.btnStart.UseVisualStyleBackColor = true;
            this.btnStart.Click += new EventHandler(this.btnStart_Click);
            // 
            // txtName
            // 
            this.txtName.Font = new Font("Tahoma", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(178)));
            this.txtName.Location = new Point(382, 88);
            this.txtName.Name = "txtName";
            this.txtName.Size = new Size(232, 27);
            this.txtName.TabIndex = 2;
            this.txtName.KeyDown += new KeyEventHandler(this.txtEANCode_KeyDown);
            this.txtName.Leave += new EventHandler(this.txtSpecCode_Leave);
            // 
            // txtSpecCode
            // 
            this.txtSpecCode.Font = new Font("Tahoma", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(178)));
            this.txtSpecCode.Location = new Point(382, 53);
            this.txtSpecCode.Name = "txtSpecCode";
            this.txtSpecCode.Size = new Size(232, 27);
            this.txtSpecCode.TabIndex = 1;
            this.txtSpecCode.KeyDown += new KeyEventHandler(this.txtEANCode_KeyDown);
            this.txtSpecCode.Leave += new EventHandler(this.txtSpecCode_Leave);
            // 
            // txtEANCode
            // 
            this.txtEANCode.Font = new Font("Tahoma", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(178)));
            this.txtEANCode.Location = new Point(382, 19);
            this.txtEANCode.Name = "txtEANCode";
            this.txtEANCode.Size = new Size(232, 27);
            this.txtEANCode.TabIndex = 0;
            this.txtEANCode.KeyDown += new KeyEventHandler(this.txtEANCode_KeyDown);
            this.txtEANCode.Leave += new EventHandler(this.txtSpecCode_Leave);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new Font("Tahoma", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(178)));
            this.label3.Location = new Point(624, 93);
            this.label3.Name = "label3";
            this.label3.Size = new Size(55, 16);
            this.label3.TabIndex = 2;
            this.label3.Text = "نام کالا :";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new Font("Tahoma", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(178)));
            this.label2.Location = new Point(624, 57);
            this.label2.Name = "label2";
            this.label2.Size = new Size(65, 16);
            this.label2.TabIndex = 1;
            this.label2.Text = "کد معادل :";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new Font("Tahoma", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(178)));
            this.label1.Location = new Point(624, 23);
            this.label1.Name = "label1";
            this.label1.Size = new Size(52, 16);
            this.label1.TabIndex = 0;
            this.label1.Text = "کد کالا :";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.dgGoods);
            this.groupBox2.Location = new Point(12, 131);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new Size(700, 397);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "اطلاعات کالا";
            // 
            // dgGoods
            // 
            this.dgGoods.AllowDrop = true;
            this.dgGoods.AllowUserToAddRows = false;
            this.dgGoods.AllowUserToDeleteRows = false;
            this.dgGoods.AllowUserToResizeRows = false;
            this.dgGoods.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgGoods.Dock = DockStyle.Fill;
            this.dgGoods.Location = new Point(3, 17);
            this.dgGoods.MultiSelect = false;
            this.dgGoods.Name = "dgGoods";
            this.dgGoods.ReadOnly = true;
            this.dgGoods.RowHeadersVisible = false;
            this.dgGoods.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.dgGoods.Size = new Size(694, 377);
            this.dgGoods.TabIndex = 0;
            this.dgGoods.CellMouseDoubleClick += new DataGridViewCellMouseEventHandler(this.dgGoods_CellMouseDoubleClick);
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.btnOk);
            this.groupBox3.Controls.Add(this.btnExit);
            this.groupBox3.Location = new Point(12, 534);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new Size(700, 50);
            this.groupBox3.TabIndex = 2;
            this.groupBox3.TabStop = false;
            // 
            // btnOk
            // 
            this.btnOk.Location = new Point(87, 16);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(75, 23);
            this.btnOk.TabIndex = 0;
            this.btnOk.Text = "تائید";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            // 
            // btnExit
            // 
            this.btnExit.Location = new Point(6, 16);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new Size(75, 23);
            this.btnExit.TabIndex = 1;
            this.btnExit.Text = "خروج";
            this.btnExit.UseVisualStyleBackColor = true;
            this.btnExit.Click += new EventHandler(this.btnExit_Click);
            // 
            // GoodSearch
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(724, 596);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(178)));
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.Name = "GoodSearch";
            this.RightToLeft = RightToLeft.Yes;
            this.RightToLeftLayout = true;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "جستوجوی کالا";
            this.Load += new EventHandler(this.GoodSearch_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            ((ISupportInitialize)(this.dgGoods)).EndInit();
            this.groupBox3.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
