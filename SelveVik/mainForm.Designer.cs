namespace SelveVik
{
    partial class mainForm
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(mainForm));
            this.paramtree = new Resco.Controls.AdvancedTree.AdvancedTree();
            this.categoryTemplate = new Resco.Controls.AdvancedTree.NodeTemplate();
            this.textCell1 = new Resco.Controls.AdvancedTree.TextCell();
            this.paramTemplate = new Resco.Controls.AdvancedTree.NodeTemplate();
            this.textCell4 = new Resco.Controls.AdvancedTree.TextCell();
            this.paramSelectedTemplate = new Resco.Controls.AdvancedTree.NodeTemplate();
            this.textCell3 = new Resco.Controls.AdvancedTree.TextCell();
            this.headerTemplate = new Resco.Controls.AdvancedTree.NodeTemplate();
            this.textCell5 = new Resco.Controls.AdvancedTree.TextCell();
            this.categoryTemplateSelected = new Resco.Controls.AdvancedTree.NodeTemplate();
            this.textCell7 = new Resco.Controls.AdvancedTree.TextCell();
            this.paramName = new Resco.Controls.CommonControls.TouchTextBox();
            this.paramDesc = new Resco.Controls.CommonControls.TouchTextBox();
            this.paramValueTextBox = new Resco.Controls.CommonControls.TouchTextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.saveValueButton = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.DBstatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.dbtypeLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.lastUpdatedLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.splitter = new System.Windows.Forms.SplitContainer();
            this.refreshButton = new System.Windows.Forms.Button();
            this.readOnlyLabel = new System.Windows.Forms.Label();
            this.browseButton = new System.Windows.Forms.Button();
            this.paramValueDropBox = new Resco.Controls.AdvancedComboBox.AdvancedComboBox();
            this.itemTemplate1 = new Resco.Controls.AdvancedComboBox.ItemTemplate();
            this.textCell2 = new Resco.Controls.AdvancedComboBox.TextCell();
            this.itemTemplate2 = new Resco.Controls.AdvancedComboBox.ItemTemplate();
            this.textCell6 = new Resco.Controls.AdvancedComboBox.TextCell();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.statusStrip1.SuspendLayout();
            this.splitter.Panel1.SuspendLayout();
            this.splitter.Panel2.SuspendLayout();
            this.splitter.SuspendLayout();
            this.SuspendLayout();
            // 
            // paramtree
            // 
            this.paramtree.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.paramtree.AutoValidate = System.Windows.Forms.AutoValidate.EnableAllowFocusChange;
            this.paramtree.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.paramtree.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.paramtree.ForeColor = System.Drawing.Color.Transparent;
            this.paramtree.GridColor = System.Drawing.Color.Transparent;
            this.paramtree.GridLines = false;
            this.paramtree.Header = new Resco.Controls.AdvancedTree.Header(3, new string[] {
            "Categories"});
            this.paramtree.LevelIndentation = 0;
            this.paramtree.Location = new System.Drawing.Point(12, 36);
            this.paramtree.Name = "paramtree";
            this.paramtree.PlusMinusMargin = new System.Drawing.Size(4, 4);
            this.paramtree.PlusMinusSize = new System.Drawing.Size(18, 18);
            this.paramtree.ScrollbarWidth = 18;
            this.paramtree.ShowHeader = true;
            this.paramtree.Size = new System.Drawing.Size(236, 345);
            this.paramtree.TabIndex = 1;
            this.paramtree.Templates.Add(this.categoryTemplate);
            this.paramtree.Templates.Add(this.paramTemplate);
            this.paramtree.Templates.Add(this.paramSelectedTemplate);
            this.paramtree.Templates.Add(this.headerTemplate);
            this.paramtree.Templates.Add(this.categoryTemplateSelected);
            this.paramtree.TreeNodeLines = true;
            this.paramtree.KeyDown += new System.Windows.Forms.KeyEventHandler(this.paramtree_KeyDown);
            this.paramtree.AfterExpand += new Resco.Controls.AdvancedTree.NodeEventHandler(this.paramtree_AfterExpand);
            // 
            // categoryTemplate
            // 
            this.categoryTemplate.BackColor = System.Drawing.SystemColors.Desktop;
            this.categoryTemplate.CellTemplates.Add(this.textCell1);
            this.categoryTemplate.ForeColor = System.Drawing.Color.Black;
            this.categoryTemplate.GradientBackColor = new Resco.Controls.AdvancedTree.GradientColor(System.Drawing.Color.WhiteSmoke, System.Drawing.Color.Transparent, System.Drawing.Color.Transparent, System.Drawing.Color.Gainsboro, Resco.Controls.AdvancedTree.FillDirection.Vertical);
            this.categoryTemplate.Height = 20;
            this.categoryTemplate.Name = "categoryTemplate";
            this.categoryTemplate.UseGradient = true;
            this.categoryTemplate.UseTemplateBackground = true;
            // 
            // textCell1
            // 
            this.textCell1.Alignment = Resco.Controls.AdvancedTree.Alignment.MiddleLeft;
            this.textCell1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)));
            this.textCell1.Bounds = new System.Drawing.Rectangle(0, 0, -1, 19);
            this.textCell1.DesignName = "textCell1";
            this.textCell1.Location = new System.Drawing.Point(0, 0);
            this.textCell1.Size = new System.Drawing.Size(-1, 19);
            this.textCell1.TextFont = new System.Drawing.Font("Segoe UI", 9F);
            // 
            // paramTemplate
            // 
            this.paramTemplate.BackColor = System.Drawing.Color.White;
            this.paramTemplate.CellTemplates.Add(this.textCell4);
            this.paramTemplate.ForeColor = System.Drawing.Color.Black;
            this.paramTemplate.GradientBackColor = new Resco.Controls.AdvancedTree.GradientColor(System.Drawing.SystemColors.ControlLightLight, System.Drawing.Color.Transparent, System.Drawing.Color.Transparent, System.Drawing.SystemColors.ControlLightLight, Resco.Controls.AdvancedTree.FillDirection.Vertical);
            this.paramTemplate.Height = 19;
            this.paramTemplate.Name = "paramTemplate";
            this.paramTemplate.UseTemplateBackground = true;
            // 
            // textCell4
            // 
            this.textCell4.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)));
            this.textCell4.Bounds = new System.Drawing.Rectangle(5, 0, -1, 19);
            this.textCell4.DesignName = "textCell4";
            this.textCell4.Location = new System.Drawing.Point(5, 0);
            this.textCell4.Size = new System.Drawing.Size(-1, 19);
            this.textCell4.TextFont = new System.Drawing.Font("Segoe UI", 8F);
            // 
            // paramSelectedTemplate
            // 
            this.paramSelectedTemplate.CellTemplates.Add(this.textCell3);
            this.paramSelectedTemplate.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.paramSelectedTemplate.GradientBackColor = new Resco.Controls.AdvancedTree.GradientColor(System.Drawing.SystemColors.Desktop, System.Drawing.Color.Transparent, System.Drawing.Color.Transparent, System.Drawing.SystemColors.HotTrack, Resco.Controls.AdvancedTree.FillDirection.Vertical);
            this.paramSelectedTemplate.Height = 19;
            this.paramSelectedTemplate.Name = "paramSelectedTemplate";
            this.paramSelectedTemplate.UseGradient = true;
            this.paramSelectedTemplate.UseTemplateBackground = true;
            // 
            // textCell3
            // 
            this.textCell3.Alignment = Resco.Controls.AdvancedTree.Alignment.MiddleLeft;
            this.textCell3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)));
            this.textCell3.Bounds = new System.Drawing.Rectangle(5, 0, -1, 19);
            this.textCell3.DesignName = "textCell3";
            this.textCell3.Location = new System.Drawing.Point(5, 0);
            this.textCell3.Size = new System.Drawing.Size(-1, 19);
            this.textCell3.TextFont = new System.Drawing.Font("Segoe UI", 8F);
            // 
            // headerTemplate
            // 
            this.headerTemplate.BackColor = System.Drawing.Color.LightGray;
            this.headerTemplate.CellTemplates.Add(this.textCell5);
            this.headerTemplate.GradientBackColor = new Resco.Controls.AdvancedTree.GradientColor(System.Drawing.SystemColors.GradientActiveCaption, System.Drawing.Color.Transparent, System.Drawing.Color.Transparent, System.Drawing.SystemColors.GradientInactiveCaption, Resco.Controls.AdvancedTree.FillDirection.Vertical);
            this.headerTemplate.Height = 20;
            this.headerTemplate.Name = "headerTemplate";
            this.headerTemplate.UseGradient = true;
            this.headerTemplate.UseTemplateBackground = true;
            // 
            // textCell5
            // 
            this.textCell5.Alignment = Resco.Controls.AdvancedTree.Alignment.MiddleLeft;
            this.textCell5.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)));
            this.textCell5.Bounds = new System.Drawing.Rectangle(0, 0, -1, 18);
            this.textCell5.DesignName = "textCell5";
            this.textCell5.Location = new System.Drawing.Point(0, 0);
            this.textCell5.Size = new System.Drawing.Size(-1, 18);
            this.textCell5.TextFont = new System.Drawing.Font("Segoe UI", 10F);
            // 
            // categoryTemplateSelected
            // 
            this.categoryTemplateSelected.CellTemplates.Add(this.textCell7);
            this.categoryTemplateSelected.ForeColor = System.Drawing.Color.Black;
            this.categoryTemplateSelected.GradientBackColor = new Resco.Controls.AdvancedTree.GradientColor(System.Drawing.Color.Gainsboro, System.Drawing.Color.Transparent, System.Drawing.Color.Transparent, System.Drawing.Color.LightGray, Resco.Controls.AdvancedTree.FillDirection.Vertical);
            this.categoryTemplateSelected.Height = 20;
            this.categoryTemplateSelected.Name = "categoryTemplateSelected";
            this.categoryTemplateSelected.UseGradient = true;
            this.categoryTemplateSelected.UseTemplateBackground = true;
            // 
            // textCell7
            // 
            this.textCell7.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)));
            this.textCell7.Bounds = new System.Drawing.Rectangle(0, 0, -1, 20);
            this.textCell7.DesignName = "textCell7";
            this.textCell7.Location = new System.Drawing.Point(0, 0);
            this.textCell7.Size = new System.Drawing.Size(-1, 20);
            this.textCell7.TextFont = new System.Drawing.Font("Segoe UI", 9F);
            // 
            // paramName
            // 
            this.paramName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.paramName.BackColor = System.Drawing.SystemColors.Window;
            this.paramName.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.paramName.Location = new System.Drawing.Point(12, 36);
            this.paramName.Name = "paramName";
            this.paramName.Padding = new System.Windows.Forms.Padding(0, 5, 0, 0);
            this.paramName.ReadOnly = true;
            this.paramName.Size = new System.Drawing.Size(419, 28);
            this.paramName.TabIndex = 2;
            // 
            // paramDesc
            // 
            this.paramDesc.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.paramDesc.BackColor = System.Drawing.SystemColors.Window;
            this.paramDesc.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.paramDesc.Location = new System.Drawing.Point(12, 90);
            this.paramDesc.Multiline = true;
            this.paramDesc.Name = "paramDesc";
            this.paramDesc.Padding = new System.Windows.Forms.Padding(3);
            this.paramDesc.ReadOnly = true;
            this.paramDesc.Size = new System.Drawing.Size(419, 236);
            this.paramDesc.TabIndex = 3;
            // 
            // paramValueTextBox
            // 
            this.paramValueTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.paramValueTextBox.BackColor = System.Drawing.SystemColors.Window;
            this.paramValueTextBox.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.paramValueTextBox.Location = new System.Drawing.Point(12, 352);
            this.paramValueTextBox.Name = "paramValueTextBox";
            this.paramValueTextBox.ReadOnly = true;
            this.paramValueTextBox.Size = new System.Drawing.Size(325, 29);
            this.paramValueTextBox.TabIndex = 4;
            this.paramValueTextBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.paramValueTextBox_KeyPress);
            // 
            // label1
            // 
            this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(3, 329);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(46, 20);
            this.label1.TabIndex = 100;
            this.label1.Text = "Value";
            // 
            // saveValueButton
            // 
            this.saveValueButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.saveValueButton.Enabled = false;
            this.saveValueButton.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.saveValueButton.Location = new System.Drawing.Point(343, 351);
            this.saveValueButton.Name = "saveValueButton";
            this.saveValueButton.Size = new System.Drawing.Size(88, 31);
            this.saveValueButton.TabIndex = 6;
            this.saveValueButton.Text = "Save";
            this.saveValueButton.UseVisualStyleBackColor = true;
            this.saveValueButton.Click += new System.EventHandler(this.saveValueButton_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(8, 11);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(83, 20);
            this.label2.TabIndex = 100;
            this.label2.Text = "Parameters";
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.DBstatusLabel,
            this.dbtypeLabel,
            this.lastUpdatedLabel});
            this.statusStrip1.Location = new System.Drawing.Point(0, 395);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(704, 22);
            this.statusStrip1.TabIndex = 100;
            this.statusStrip1.Text = "statusStrip";
            // 
            // DBstatusLabel
            // 
            this.DBstatusLabel.Name = "DBstatusLabel";
            this.DBstatusLabel.Size = new System.Drawing.Size(129, 17);
            this.DBstatusLabel.Text = "DB Connection: Closed";
            // 
            // dbtypeLabel
            // 
            this.dbtypeLabel.Name = "dbtypeLabel";
            this.dbtypeLabel.Size = new System.Drawing.Size(478, 17);
            this.dbtypeLabel.Spring = true;
            // 
            // lastUpdatedLabel
            // 
            this.lastUpdatedLabel.Name = "lastUpdatedLabel";
            this.lastUpdatedLabel.Size = new System.Drawing.Size(82, 17);
            this.lastUpdatedLabel.Text = "Last Updated: ";
            // 
            // splitter
            // 
            this.splitter.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.splitter.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitter.Location = new System.Drawing.Point(0, 0);
            this.splitter.Name = "splitter";
            // 
            // splitter.Panel1
            // 
            this.splitter.Panel1.BackColor = System.Drawing.SystemColors.Control;
            this.splitter.Panel1.Controls.Add(this.refreshButton);
            this.splitter.Panel1.Controls.Add(this.paramtree);
            this.splitter.Panel1.Controls.Add(this.label2);
            this.splitter.Panel1.Padding = new System.Windows.Forms.Padding(12, 5, 12, 12);
            this.splitter.Panel1MinSize = 160;
            // 
            // splitter.Panel2
            // 
            this.splitter.Panel2.BackColor = System.Drawing.SystemColors.Control;
            this.splitter.Panel2.Controls.Add(this.readOnlyLabel);
            this.splitter.Panel2.Controls.Add(this.browseButton);
            this.splitter.Panel2.Controls.Add(this.paramValueDropBox);
            this.splitter.Panel2.Controls.Add(this.label4);
            this.splitter.Panel2.Controls.Add(this.label3);
            this.splitter.Panel2.Controls.Add(this.paramName);
            this.splitter.Panel2.Controls.Add(this.paramDesc);
            this.splitter.Panel2.Controls.Add(this.label1);
            this.splitter.Panel2.Controls.Add(this.saveValueButton);
            this.splitter.Panel2.Controls.Add(this.paramValueTextBox);
            this.splitter.Panel2MinSize = 120;
            this.splitter.Size = new System.Drawing.Size(704, 395);
            this.splitter.SplitterDistance = 260;
            this.splitter.SplitterWidth = 1;
            this.splitter.TabIndex = 10;
            // 
            // refreshButton
            // 
            this.refreshButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.refreshButton.Location = new System.Drawing.Point(189, 11);
            this.refreshButton.Name = "refreshButton";
            this.refreshButton.Size = new System.Drawing.Size(59, 22);
            this.refreshButton.TabIndex = 9;
            this.refreshButton.Text = "Reload";
            this.refreshButton.UseVisualStyleBackColor = true;
            this.refreshButton.Click += new System.EventHandler(this.refreshButton_Click);
            // 
            // readOnlyLabel
            // 
            this.readOnlyLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.readOnlyLabel.AutoSize = true;
            this.readOnlyLabel.Font = new System.Drawing.Font("Segoe UI", 8F, System.Drawing.FontStyle.Italic);
            this.readOnlyLabel.Location = new System.Drawing.Point(44, 334);
            this.readOnlyLabel.Name = "readOnlyLabel";
            this.readOnlyLabel.Size = new System.Drawing.Size(60, 13);
            this.readOnlyLabel.TabIndex = 100;
            this.readOnlyLabel.Text = "- Read only";
            this.readOnlyLabel.Visible = false;
            // 
            // browseButton
            // 
            this.browseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.browseButton.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.browseButton.Location = new System.Drawing.Point(250, 351);
            this.browseButton.Name = "browseButton";
            this.browseButton.Size = new System.Drawing.Size(88, 31);
            this.browseButton.TabIndex = 5;
            this.browseButton.Text = "Browse...";
            this.browseButton.UseVisualStyleBackColor = true;
            this.browseButton.Visible = false;
            this.browseButton.Click += new System.EventHandler(this.browseButton_Click);
            // 
            // paramValueDropBox
            // 
            this.paramValueDropBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.paramValueDropBox.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.paramValueDropBox.BorderShadow = true;
            this.paramValueDropBox.Location = new System.Drawing.Point(12, 352);
            this.paramValueDropBox.Name = "paramValueDropBox";
            this.paramValueDropBox.Size = new System.Drawing.Size(326, 29);
            this.paramValueDropBox.TabIndex = 4;
            this.paramValueDropBox.Templates.Add(this.itemTemplate1);
            this.paramValueDropBox.Templates.Add(this.itemTemplate2);
            this.paramValueDropBox.Text = "advancedComboBox1";
            this.paramValueDropBox.Visible = false;
            // 
            // itemTemplate1
            // 
            this.itemTemplate1.CellTemplates.Add(this.textCell2);
            this.itemTemplate1.Height = 29;
            this.itemTemplate1.Name = "itemTemplate1";
            // 
            // textCell2
            // 
            this.textCell2.Alignment = Resco.Controls.AdvancedComboBox.Alignment.MiddleLeft;
            this.textCell2.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.textCell2.DesignName = "textCell2";
            this.textCell2.Location = new System.Drawing.Point(0, 0);
            this.textCell2.SelectedBackColor = System.Drawing.SystemColors.Desktop;
            this.textCell2.Size = new System.Drawing.Size(-1, 29);
            this.textCell2.TextFont = new System.Drawing.Font("Segoe UI", 10F);
            // 
            // itemTemplate2
            // 
            this.itemTemplate2.BackColor = System.Drawing.SystemColors.ControlLight;
            this.itemTemplate2.CellTemplates.Add(this.textCell6);
            this.itemTemplate2.Height = 29;
            this.itemTemplate2.Name = "itemTemplate2";
            // 
            // textCell6
            // 
            this.textCell6.BackColor = System.Drawing.SystemColors.ControlLight;
            this.textCell6.DesignName = "textCell6";
            this.textCell6.Location = new System.Drawing.Point(0, 0);
            this.textCell6.Size = new System.Drawing.Size(-1, 29);
            this.textCell6.TextFont = new System.Drawing.Font("Segoe UI", 10F);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label4.Location = new System.Drawing.Point(3, 67);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(85, 20);
            this.label4.TabIndex = 100;
            this.label4.Text = "Description";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(3, 11);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(49, 20);
            this.label3.TabIndex = 100;
            this.label3.Text = "Name";
            // 
            // mainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(704, 417);
            this.Controls.Add(this.splitter);
            this.Controls.Add(this.statusStrip1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(720, 455);
            this.Name = "mainForm";
            this.Text = "System Parameters";
            this.Load += new System.EventHandler(this.mainForm_Load);
            this.SizeChanged += new System.EventHandler(this.mainForm_SizeChanged);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.mainForm_FormClosing);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.splitter.Panel1.ResumeLayout(false);
            this.splitter.Panel1.PerformLayout();
            this.splitter.Panel2.ResumeLayout(false);
            this.splitter.Panel2.PerformLayout();
            this.splitter.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private Resco.Controls.AdvancedTree.AdvancedTree paramtree;
        private Resco.Controls.AdvancedTree.NodeTemplate categoryTemplate;
        private Resco.Controls.AdvancedTree.TextCell textCell1;
        private Resco.Controls.CommonControls.TouchTextBox paramName;
        private Resco.Controls.CommonControls.TouchTextBox paramDesc;
        private Resco.Controls.CommonControls.TouchTextBox paramValueTextBox;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button saveValueButton;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel DBstatusLabel;
        private System.Windows.Forms.SplitContainer splitter;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button refreshButton;
        private Resco.Controls.AdvancedComboBox.AdvancedComboBox paramValueDropBox;
        private Resco.Controls.AdvancedComboBox.ItemTemplate itemTemplate1;
        private Resco.Controls.AdvancedComboBox.TextCell textCell2;
        private System.Windows.Forms.Button browseButton;
        private Resco.Controls.AdvancedTree.NodeTemplate paramTemplate;
        private Resco.Controls.AdvancedTree.TextCell textCell4;
        private Resco.Controls.AdvancedTree.NodeTemplate paramSelectedTemplate;
        private Resco.Controls.AdvancedTree.TextCell textCell3;
        private Resco.Controls.AdvancedTree.NodeTemplate headerTemplate;
        private Resco.Controls.AdvancedTree.TextCell textCell5;
        private Resco.Controls.AdvancedComboBox.ItemTemplate itemTemplate2;
        private Resco.Controls.AdvancedComboBox.TextCell textCell6;
        private System.Windows.Forms.Label readOnlyLabel;
        private Resco.Controls.AdvancedTree.NodeTemplate categoryTemplateSelected;
        private Resco.Controls.AdvancedTree.TextCell textCell7;
        private System.Windows.Forms.ToolStripStatusLabel dbtypeLabel;
        private System.Windows.Forms.ToolStripStatusLabel lastUpdatedLabel;
        private System.Windows.Forms.Timer starterTimer;
    }
}
