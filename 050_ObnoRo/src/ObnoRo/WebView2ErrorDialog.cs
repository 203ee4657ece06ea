/*
 * Shows a WinForms dialog with a WebView2 error message and two buttons. When shown with
 * ShowDialog, the buttons' DialogResult values tell the caller the choice: Retry for restart,
 * Cancel for cancel. The constructor builds the controls and sets a static running flag. On Load,
 * the dialog fills in localized texts and accessible names, scales every child control's font by
 * the Windows text scale factor, widens the form by the screen scale ratio, and then sizes its
 * height to fit the wrapped message.
 */
using ObnoRo.Utilities;
using System;
using System.Drawing;
using System.Windows.Forms;
using ObnoRo.Resources;

namespace ObnoRo
{
    public class WebView2ErrorDialog : Form
    {
        /// <summary>
        /// Static, so it is shared by all instances; any constructed dialog sets it, and IsRunning
        /// reports it.
        /// </summary>
        private static bool _isRunning = false;
        private System.ComponentModel.IContainer components = null;
        private Label lblErrorMessage;
        private HighContrastButton btnRestart;
        private HighContrastButton btnCancel;
        private TableLayoutPanel tableLayout;
        private FlowLayoutPanel flowLayout;
        public WebView2ErrorDialog()
        {
            InitializeComponent();
            _isRunning = true;
            this.AccessibleRole = AccessibleRole.Dialog; 
            // Texts and sizing wait until Load, when the designer layout is already in place.
            Load += RetryDialog_Load;
        }

        public static bool IsRunning()
        {
            return _isRunning;
        }

        private void InitializeDialog()
        {
            this.Text = Resources.Resources.WebView2ExceptionDialog_Title;
            lblErrorMessage.Text = Resources.Resources.WebView2ExceptionDialog_CommonContent;
            btnRestart.Text = Resources.Resources.WebView2ExceptionDialog_RestartWidgetBtnTxt;
            btnCancel.Text = Resources.Resources.WebView2ExceptionDialog_CancelWidgetBtnTxt;
            // [Accessibility] Add value for screen reader
            lblErrorMessage.AccessibleRole = AccessibleRole.StaticText;
            lblErrorMessage.AccessibleName = Resources.Resources.WebView2ExceptionDialog_CommonContent;
            btnRestart.AccessibleName = Resources.Resources.WebView2ExceptionDialog_RestartWidgetBtnTxt;
            btnCancel.AccessibleName = Resources.Resources.WebView2ExceptionDialog_CancelWidgetBtnTxt;
        }

        private void RetryDialog_Load(object sender, EventArgs e)
        {
            InitializeDialog();
            // TextScaleFactor is the user's text-size setting. For example, 1.25 turns a 9 pt form
            // font into 11.25 pt for every child control.
            var uiSettings = new Windows.UI.ViewManagement.UISettings();
            var textScaleFactor = uiSettings.TextScaleFactor;

            // Fonts are scaled before resizing, so the height measurement below uses the enlarged
            // font.
            AdjustFontSize(this, (float)(this.Font.Size * textScaleFactor));

            var screenScaleRatio = WindowHelper.GetScreenScaleRatio();            
            // For example, a width of 500 at ratio 1.5 becomes 750. The message is then wrapped to
            // this new width.
            this.Width = (int)(this.Width * screenScaleRatio);
            // Adjust the window height
            AdjustWindowHeight();
        }

        /// <summary>
        /// [DPI setting] Form and Controls Resize by Font size
        /// </summary>
        private void AdjustFontSize(Control parentControl, float fontSize)
        {
            // Every nested control gets the same absolute size, whatever its original size was;
            // the form's own Font is left unchanged.
            foreach (Control control in parentControl.Controls)
            {
                // Retain the original font style
                control.Font = new Font(control.Font.FontFamily, fontSize, control.Font.Style);

                // If the control is a container, call this method recursively
                if (control.HasChildren)
                {
                    AdjustFontSize(control, fontSize);
                }
            }
        }

        /// <summary>
        /// Adjusts the form's height based on the length of the text.
        /// </summary>
        private void AdjustWindowHeight()
        {
            // Ensure proper line wrapping
            lblErrorMessage.AutoSize = true;
            // A maximum width 20 px under the client width, with height 0 meaning no height limit,
            // makes the auto-sized label wrap instead of widening.
            lblErrorMessage.MaximumSize = new Size(ClientSize.Width - 20, 0);

            this.SuspendLayout();
            lblErrorMessage.PerformLayout();
            this.ResumeLayout(false);
            // Calculate the height of the text based on the current width
            var textsize = TextRenderer.MeasureText(lblErrorMessage.Text, lblErrorMessage.Font, new Size(lblErrorMessage.Width, int.MaxValue), TextFormatFlags.WordBreak);
            int buttonPadding = 50;
            // For example, text 120 px tall with a 30 px button gives 120 + 50 + 30 = 200 px.
            int heightFlowLayout = textsize.Height + buttonPadding + btnRestart.Height;
            int heightScreen = WindowHelper.GetCurrentScreenHeight();
            // The height is capped at the current screen height, so very long text cannot make the
            // dialog taller than the screen.
            int newHeight = Math.Min(heightFlowLayout, heightScreen);
            // 调整窗口大小
            ClientSize = new Size(ClientSize.Width, newHeight);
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
        /// Lays out a one-column table: the message row takes the remaining height and the button
        /// row sizes to fit. The flow panel runs right to left, so Cancel, added first, sits
        /// rightmost and Restart sits to its left.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblErrorMessage = new System.Windows.Forms.Label();
            this.btnRestart = new HighContrastButton();
            this.btnCancel = new HighContrastButton();
            this.tableLayout = new System.Windows.Forms.TableLayoutPanel();
            this.flowLayout = new System.Windows.Forms.FlowLayoutPanel();
            this.tableLayout.SuspendLayout();
            this.flowLayout.SuspendLayout();
            this.SuspendLayout();
            //
            // lblErrorMessage
            //
            this.lblErrorMessage.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblErrorMessage.Location = new System.Drawing.Point(10, 10);
            this.lblErrorMessage.Margin = new System.Windows.Forms.Padding(10);
            this.lblErrorMessage.Name = "lblErrorMessage";
            this.lblErrorMessage.Size = new System.Drawing.Size(454, 160);
            this.lblErrorMessage.TabIndex = 0;
            //
            // btnRestart
            //
            this.btnRestart.AutoSize = true;
            this.btnRestart.DialogResult = System.Windows.Forms.DialogResult.Retry;
            this.btnRestart.FlatStyle = FlatStyle.Flat;
            this.btnRestart.Location = new System.Drawing.Point(3, 3);
            this.btnRestart.Name = "btnRestart";
            this.btnRestart.Size = new System.Drawing.Size(75, 23);
            this.btnRestart.TabIndex = 1;
            //
            // btnCancel
            //
            this.btnCancel.AutoSize = true;
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.FlatStyle = FlatStyle.Flat;
            this.btnCancel.Location = new System.Drawing.Point(84, 3);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 2;
            //
            // tableLayout
            //
            this.tableLayout.ColumnCount = 1;
            this.tableLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 474F));
            this.tableLayout.Controls.Add(this.lblErrorMessage, 0, 0);
            this.tableLayout.Controls.Add(this.flowLayout, 0, 1);
            this.tableLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayout.Location = new System.Drawing.Point(0, 0);
            this.tableLayout.Margin = new System.Windows.Forms.Padding(10);
            this.tableLayout.Name = "tableLayout";
            this.tableLayout.RowCount = 2;
            this.tableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayout.Size = new System.Drawing.Size(474, 229);
            this.tableLayout.TabIndex = 0;
            //
            // flowLayout
            //
            this.flowLayout.AutoSize = true;
            this.flowLayout.Controls.Add(this.btnCancel);
            this.flowLayout.Controls.Add(this.btnRestart);
            this.flowLayout.Dock = System.Windows.Forms.DockStyle.Right;
            this.flowLayout.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flowLayout.Location = new System.Drawing.Point(302, 190);
            this.flowLayout.Margin = new System.Windows.Forms.Padding(10);
            this.flowLayout.Name = "flowLayout";
            this.flowLayout.Size = new System.Drawing.Size(162, 29);
            this.flowLayout.TabIndex = 1;
            //
            // WebView2ErrorDialog
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(12F, 25F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(474, 229);
            this.Controls.Add(this.tableLayout);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WebView2ErrorDialog";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.tableLayout.ResumeLayout(false);
            this.tableLayout.PerformLayout();
            this.flowLayout.ResumeLayout(false);
            this.flowLayout.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
