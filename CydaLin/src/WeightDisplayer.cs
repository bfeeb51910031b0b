/*
 * A Windows Forms window that shows a scale's weight and status and sends commands to it.
 * Connecting builds a CydaLinManager for the chosen port and subscribes to its CurrentScale's
 * PropertyChanged event. Those events are moved onto the UI thread, where ShowScale reads the
 * weight and status back from Manager. The command buttons call Manager or its CurrentScale
 * directly, and they can be clicked only after connecting because their group box starts disabled.
 * A goods search dialog supplies the EAN code shown, and closing the form closes the listener.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BriviTia;

namespace CydaLin
{
    /// <summary>
    /// فرم اصلی نمایش وزن ترازو
    /// </summary>
    public class WeightDisplayer : Form
    {
        private IContainer components;
        private GroupBox groupBox1;
        private GroupBox groupBox2;
        private GroupBox groupBox3;
        private GroupBox groupBox4;
        private ComboBox cmbPort;
        private Button btnConnect;
        private Label lblWeight;
        private Label lblStatus;
        private Button btnSetZero;
        private Button btnReset;
        private Button btnCalibrate;
        private TextBox txtManualTare;
        private Button btnTare;
        private Button btnClearTare;
        private Button btnGoods;
        private Label lblEanCode;
        private Label label1;
        private Label label2;
        private Label label3;

        /// <summary>
        /// سازنده فرم نمایش وزن
        /// </summary>
        public WeightDisplayer()
        {
            InitializeComponent();
            // The port list is filled once here; the combo box also accepts a typed name, and
            // connecting reads whatever text it holds.
            cmbPort.Items.AddRange(CydaLinManager.GetSeialPorts());
        }

        /// <summary>
        /// ترازوی متصل، تا پیش از اتصال خالی است
        /// </summary>
        public CydaLinManager Manager { get; private set; }

        /// <summary>
        /// Connecting again closes the previous listener first. A port that can't be opened shows
        /// as ConnectionFailed, so the status is shown once right after connecting.
        /// </summary>
        private void btnConnect_Click(object sender, EventArgs e)
        {
            if (Manager != null)
            {
                // Unsubscribing first stops events from the old scale from reaching this form once
                // a new Manager replaces it.
                Manager.CurrentScale.PropertyChanged -= CurrentScale_PropertyChanged;
                Manager.CloseListner();
            }

            Manager = new CydaLinManager(cmbPort.Text.Trim(), true);
            Manager.CurrentScale.PropertyChanged += CurrentScale_PropertyChanged;
            // Enabling the command group only now means the buttons that use Manager can't be
            // clicked while it is still null.
            groupBox3.Enabled = true;
            ShowScale();
        }

        /// <summary>
        /// Weight and Status change on the serial thread, so the display is updated on the UI
        /// thread.
        /// </summary>
        private void CurrentScale_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // BeginInvoke needs a window handle, so events that arrive before the handle exists or
            // after the form is disposed are dropped.
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(new Action(ShowScale));
            }
        }

        private void ShowScale()
        {
            // With the format 0.000, a weight of 1.5 shows as 1.500, using the current culture's
            // decimal separator.
            lblWeight.Text = Manager.CurrentScale.DisplayWeight.ToString("0.000");
            lblStatus.Text = Manager.CurrentScale.Status.ToString();
        }

        private void btnSetZero_Click(object sender, EventArgs e)
        {
            Manager.SetZero();
        }

        private void btnReset_Click(object sender, EventArgs e)
        {
            Manager.Reset();
        }

        private void btnCalibrate_Click(object sender, EventArgs e)
        {
            Manager.Calibrate();
        }

        /// <summary>
        /// A filled manual tare box gives the tare value, which DoTare applies only while the scale
        /// reads 0.
        /// </summary>
        private void btnTare_Click(object sender, EventArgs e)
        {
            // An empty box leaves 0 as the tare passed on.
            double manualTare = 0;
            string manualText = txtManualTare.Text.Trim();
            if (manualText.Length > 0)
            {
                if (!manualText.IsNumeric())
                {
                    MessageBox.Show("وزن ظرف باید عدد باشد");
                    return;
                }
                manualTare = double.Parse(manualText);
            }

            Manager.CurrentScale.DoTare(manualTare);
            // The display is refreshed directly because this handler already runs on the UI
            // thread.
            ShowScale();
        }

        private void btnClearTare_Click(object sender, EventArgs e)
        {
            Manager.CurrentScale.ClearTare();
            ShowScale();
        }

        /// <summary>
        /// The code shown changes only when the search hands one back, not when it is left with
        /// its exit button.
        /// </summary>
        private void btnGoods_Click(object sender, EventArgs e)
        {
            // EanCode is read inside the using block, before the dialog is disposed.
            using (var goodSearch = new GoodSearch())
            {
                goodSearch.ShowDialog(this);
                if (!string.IsNullOrEmpty(goodSearch.EanCode))
                {
                    lblEanCode.Text = goodSearch.EanCode;
                }
            }
        }

        private void WeightDisplayer_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Manager is still null if the user never connected.
            if (Manager != null)
            {
                Manager.CloseListner();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The form is laid out right to left and mirrored, while the port box and the weight,
        /// status and code labels keep left-to-right reading.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBox1 = new GroupBox();
            this.btnConnect = new Button();
            this.cmbPort = new ComboBox();
            this.label1 = new Label();
            this.groupBox2 = new GroupBox();
            this.lblStatus = new Label();
            this.lblWeight = new Label();
            this.groupBox3 = new GroupBox();
            this.btnClearTare = new Button();
            this.btnTare = new Button();
            this.txtManualTare = new TextBox();
            this.label2 = new Label();
            this.btnCalibrate = new Button();
            this.btnReset = new Button();
            this.btnSetZero = new Button();
            this.groupBox4 = new GroupBox();
            this.lblEanCode = new Label();
            this.label3 = new Label();
            this.btnGoods = new Button();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.btnConnect);
            this.groupBox1.Controls.Add(this.cmbPort);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new Point(12, 6);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(460, 60);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "اتصال به ترازو";
            // 
            // btnConnect
            // 
            this.btnConnect.Location = new Point(6, 20);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new Size(100, 27);
            this.btnConnect.TabIndex = 1;
            this.btnConnect.Text = "اتصال";
            this.btnConnect.UseVisualStyleBackColor = true;
            this.btnConnect.Click += new EventHandler(this.btnConnect_Click);
            // 
            // cmbPort
            // 
            this.cmbPort.Font = new Font("Tahoma", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(178)));
            this.cmbPort.Location = new Point(120, 20);
            this.cmbPort.Name = "cmbPort";
            this.cmbPort.RightToLeft = RightToLeft.No;
            this.cmbPort.Size = new Size(250, 27);
            this.cmbPort.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new Font("Tahoma", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(178)));
            this.label1.Location = new Point(380, 25);
            this.label1.Name = "label1";
            this.label1.Size = new Size(50, 16);
            this.label1.TabIndex = 2;
            this.label1.Text = "درگاه :";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.lblStatus);
            this.groupBox2.Controls.Add(this.lblWeight);
            this.groupBox2.Location = new Point(12, 72);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new Size(460, 110);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "وزن (کیلوگرم)";
            // 
            // lblWeight
            // 
            this.lblWeight.Font = new Font("Tahoma", 30F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(178)));
            this.lblWeight.Location = new Point(6, 17);
            this.lblWeight.Name = "lblWeight";
            this.lblWeight.RightToLeft = RightToLeft.No;
            this.lblWeight.Size = new Size(448, 56);
            this.lblWeight.TabIndex = 0;
            this.lblWeight.Text = "0.000";
            this.lblWeight.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // lblStatus
            // 
            this.lblStatus.Font = new Font("Tahoma", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(178)));
            this.lblStatus.Location = new Point(6, 78);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.RightToLeft = RightToLeft.No;
            this.lblStatus.Size = new Size(448, 20);
            this.lblStatus.TabIndex = 1;
            this.lblStatus.Text = "Offline";
            this.lblStatus.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.btnClearTare);
            this.groupBox3.Controls.Add(this.btnTare);
            this.groupBox3.Controls.Add(this.txtManualTare);
            this.groupBox3.Controls.Add(this.label2);
            this.groupBox3.Controls.Add(this.btnCalibrate);
            this.groupBox3.Controls.Add(this.btnReset);
            this.groupBox3.Controls.Add(this.btnSetZero);
            this.groupBox3.Enabled = false;
            this.groupBox3.Location = new Point(12, 188);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new Size(460, 100);
            this.groupBox3.TabIndex = 2;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "فرمان ها";
            // 
            // btnSetZero
            // 
            this.btnSetZero.Location = new Point(314, 20);
            this.btnSetZero.Name = "btnSetZero";
            this.btnSetZero.Size = new Size(140, 27);
            this.btnSetZero.TabIndex = 0;
            this.btnSetZero.Text = "صفر کردن";
            this.btnSetZero.UseVisualStyleBackColor = true;
            this.btnSetZero.Click += new EventHandler(this.btnSetZero_Click);
            // 
            // btnReset
            // 
            this.btnReset.Location = new Point(160, 20);
            this.btnReset.Name = "btnReset";
            this.btnReset.Size = new Size(140, 27);
            this.btnReset.TabIndex = 1;
            this.btnReset.Text = "راه اندازی مجدد";
            this.btnReset.UseVisualStyleBackColor = true;
            this.btnReset.Click += new EventHandler(this.btnReset_Click);
            // 
            // btnCalibrate
            // 
            this.btnCalibrate.Location = new Point(6, 20);
            this.btnCalibrate.Name = "btnCalibrate";
            this.btnCalibrate.Size = new Size(140, 27);
            this.btnCalibrate.TabIndex = 2;
            this.btnCalibrate.Text = "کالیبره کردن";
            this.btnCalibrate.UseVisualStyleBackColor = true;
            this.btnCalibrate.Click += new EventHandler(this.btnCalibrate_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new Font("Tahoma", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(178)));
            this.label2.Location = new Point(350, 62);
            this.label2.Name = "label2";
            this.label2.Size = new Size(100, 16);
            this.label2.TabIndex = 3;
            this.label2.Text = "وزن ظرف دستی :";
            // 
            // txtManualTare
            // 
            this.txtManualTare.Font = new Font("Tahoma", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(178)));
            this.txtManualTare.Location = new Point(250, 58);
            this.txtManualTare.Name = "txtManualTare";
            this.txtManualTare.Size = new Size(90, 27);
            this.txtManualTare.TabIndex = 4;
            // 
            // btnTare
            // 
            this.btnTare.Location = new Point(128, 58);
            this.btnTare.Name = "btnTare";
            this.btnTare.Size = new Size(110, 27);
            this.btnTare.TabIndex = 5;
            this.btnTare.Text = "کسر وزن ظرف";
            this.btnTare.UseVisualStyleBackColor = true;
            this.btnTare.Click += new EventHandler(this.btnTare_Click);
            // 
            // btnClearTare
            // 
            this.btnClearTare.Location = new Point(6, 58);
            this.btnClearTare.Name = "btnClearTare";
            this.btnClearTare.Size = new Size(110, 27);
            this.btnClearTare.TabIndex = 6;
            this.btnClearTare.Text = "حذف وزن ظرف";
            this.btnClearTare.UseVisualStyleBackColor = true;
            this.btnClearTare.Click += new EventHandler(this.btnClearTare_Click);
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.lblEanCode);
            this.groupBox4.Controls.Add(this.label3);
            this.groupBox4.Controls.Add(this.btnGoods);
            this.groupBox4.Location = new Point(12, 294);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new Size(460, 60);
            this.groupBox4.TabIndex = 3;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "کالا";
            // 
            // btnGoods
            // 
            this.btnGoods.Location = new Point(6, 20);
            this.btnGoods.Name = "btnGoods";
            this.btnGoods.Size = new Size(114, 27);
            this.btnGoods.TabIndex = 0;
            this.btnGoods.Text = "جستجوی کالا";
            this.btnGoods.UseVisualStyleBackColor = true;
            this.btnGoods.Click += new EventHandler(this.btnGoods_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new Font("Tahoma", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(178)));
            this.label3.Location = new Point(390, 25);
            this.label3.Name = "label3";
            this.label3.Size = new Size(52, 16);
            this.label3.TabIndex = 1;
            this.label3.Text = "کد کالا :";
            // 
            // lblEanCode
            // 
            this.lblEanCode.Font = new Font("Tahoma", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(178)));
            this.lblEanCode.Location = new Point(140, 22);
            this.lblEanCode.Name = "lblEanCode";
            this.lblEanCode.RightToLeft = RightToLeft.No;
            this.lblEanCode.Size = new Size(240, 23);
            this.lblEanCode.TabIndex = 2;
            // 
            // WeightDisplayer
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(484, 366);
            this.Controls.Add(this.groupBox4);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(178)));
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "WeightDisplayer";
            this.RightToLeft = RightToLeft.Yes;
            this.RightToLeftLayout = true;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "نمایش وزن ترازو";
            this.FormClosing += new FormClosingEventHandler(this.WeightDisplayer_FormClosing);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
