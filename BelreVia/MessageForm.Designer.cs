namespace BelreVia
{
    partial class MessageForm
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
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BelreVia.MessageForm));
            this.buttonOK = new System.Windows.Forms.Button();
            this.webBrowserMsg = new System.Windows.Forms.WebBrowser();
            this.messageIDCounter = new Resco.Controls.NumericUpDown.NumericUpDown();
            this.getMessageButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.buttonOK.Location = new System.Drawing.Point(477, 305);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(95, 34);
            this.buttonOK.TabIndex = 0;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            // 
            // webBrowserMsg
            // 
            this.webBrowserMsg.AllowWebBrowserDrop = false;
            this.webBrowserMsg.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.webBrowserMsg.Location = new System.Drawing.Point(0, 0);
            this.webBrowserMsg.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowserMsg.Name = "webBrowserMsg";
            this.webBrowserMsg.ScriptErrorsSuppressed = true;
            this.webBrowserMsg.Size = new System.Drawing.Size(584, 300);
            this.webBrowserMsg.TabIndex = 2;
            this.webBrowserMsg.WebBrowserShortcutsEnabled = false;
            // 
            // messageIDCounter
            // 
            this.messageIDCounter.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.messageIDCounter.BackColor = System.Drawing.SystemColors.InactiveBorder;
            this.messageIDCounter.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.messageIDCounter.Location = new System.Drawing.Point(113, 306);
            this.messageIDCounter.Maximum = new decimal(new int[] {
            2147483647,
            0,
            0,
            0});
            // 
            // 
            // 
            this.messageIDCounter.MinusButton.AdornmentSize = 5;
            this.messageIDCounter.MinusButton.BackColor = System.Drawing.SystemColors.ScrollBar;
            this.messageIDCounter.MinusButton.BorderStyle = Resco.Controls.NumericUpDown.RescoBorderStyle.ThinSolid;
            this.messageIDCounter.MinusButton.PressedBackColor = System.Drawing.Color.DarkGray;
            this.messageIDCounter.MinusButton.RepeatIncreaseRate = 2000;
            this.messageIDCounter.MinusButton.RepeatRate = 1;
            this.messageIDCounter.Name = "messageIDCounter";
            // 
            // 
            // 
            this.messageIDCounter.PlusButton.AdornmentSize = 5;
            this.messageIDCounter.PlusButton.BackColor = System.Drawing.SystemColors.ScrollBar;
            this.messageIDCounter.PlusButton.BorderStyle = ((Resco.Controls.NumericUpDown.RescoBorderStyle)(2));
            this.messageIDCounter.PlusButton.PressedBackColor = System.Drawing.Color.DarkGray;
            this.messageIDCounter.PlusButton.RepeatIncreaseRate = 2000;
            this.messageIDCounter.PlusButton.RepeatRate = 1;
            this.messageIDCounter.SelectionLength = 0;
            this.messageIDCounter.SelectionStart = 0;
            this.messageIDCounter.Size = new System.Drawing.Size(358, 32);
            this.messageIDCounter.TabIndex = 3;
            this.messageIDCounter.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.messageIDCounter.UpDownAlign = Resco.Controls.NumericUpDown.UpDownAlignment.Right;
            this.messageIDCounter.UpDownWidth = 30;
            this.messageIDCounter.ValueChanged += new System.EventHandler(this.messageIDCounter_ValueChanged);
            // 
            // getMessageButton
            // 
            this.getMessageButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.getMessageButton.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.getMessageButton.Location = new System.Drawing.Point(12, 305);
            this.getMessageButton.Name = "getMessageButton";
            this.getMessageButton.Size = new System.Drawing.Size(95, 34);
            this.getMessageButton.TabIndex = 4;
            this.getMessageButton.Text = "Get Message";
            this.getMessageButton.UseVisualStyleBackColor = true;
            this.getMessageButton.Click += new System.EventHandler(this.getMessageButton_Click);
            // 
            // MessageForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(584, 347);
            this.Controls.Add(this.getMessageButton);
            this.Controls.Add(this.messageIDCounter);
            this.Controls.Add(this.webBrowserMsg);
            this.Controls.Add(this.buttonOK);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(1000, 720);
            this.MinimumSize = new System.Drawing.Size(600, 385);
            this.Name = "MessageForm";
            this.Text = "MessageForm";
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.WebBrowser webBrowserMsg;
        private Resco.Controls.NumericUpDown.NumericUpDown messageIDCounter;
        private System.Windows.Forms.Button getMessageButton;
    }
}
