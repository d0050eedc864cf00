/*
 * Shows a unit's name, group, firmware, uptime and parameter list, taken from a coordinator built
 * on the discovery data, and passes each edit of the name or group into that coordinator. OK asks
 * the coordinator to save. Before saving, the coordinator's OnBeginSave lets the form ask for
 * confirmation unless the user has chosen not to be warned again.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Telronex {
    /// <summary>
    /// Shows a unit's details and parameters, and renames the unit and its group.
    /// </summary>
    public class UnitDetailForm : Form {
        private Panel detailPanel;
        private GroupBox detailsGroupBox;
        private TextBox unitNameTextBox;
        private TextBox groupNameTextBox;
        private TextBox firmwareTextBox;
        private TextBox uptimeTextBox;
        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;
        private ListView parameterListView;
        private ColumnHeader parameterColumnHeader;
        private ColumnHeader valueColumnHeader;
        private Panel buttonPanel;
        private Button cancelButton;
        private Button okButton;

        public UnitDetailForm(DiscoveryInformation info) {
            InitializeComponent();
            // The coordinator must exist before the text boxes are filled, because setting their
            // Text raises TextChanged, whose handlers write back into it.
            Coordinator = new UnitDetailFormCoordinator(info);
            Coordinator.OnBeginSave += BeginSave;

            unitNameTextBox.Text = Coordinator.UnitName;
            groupNameTextBox.Text = Coordinator.UnitGroupName;
            firmwareTextBox.Text = Coordinator.UnitFirmwareVersion;
            uptimeTextBox.Text = Coordinator.UnitUpTime;
            foreach (var parameter in Coordinator.GetDeviceParamaters())
                parameterListView.Items.Add(new ListViewItem(new[] { parameter.Key, parameter.Value }));
        }

        private UnitDetailFormCoordinator Coordinator { get; set; }

        private void unitNameTextBox_TextChanged(object sender, EventArgs e) {
            Coordinator.UnitName = unitNameTextBox.Text;
        }

        private void groupNameTextBox_TextChanged(object sender, EventArgs e) {
            Coordinator.UnitGroupName = groupNameTextBox.Text;
        }

        private void okButton_Click(object sender, EventArgs e) {
            try {
                // A false result keeps the dialog open; the Cancel button closes it without
                // saving.
                if (Coordinator.Save())
                    Close();
            }
            catch (Exception ex) {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        private void BeginSave(object sender, CancelEventArgs e) {
            if (ShowSettings.DontWarnUnitChanges)
                return;

            var resultTuple = MessageBoxForm.ShowDialog("This will change the name or group of the unit. Please click OK to continue or Cancel to return the previous screen.", "Confirm Changes");
            if (resultTuple.Item1 == DialogResult.Cancel)
                e.Cancel = true;
            // The tick is stored whichever button was pressed, so ticking the box and then
            // cancelling still stops later prompts.
            ShowSettings.DontWarnUnitChanges = resultTuple.Item2;
        }

        private void InitializeComponent() {
            detailPanel = new Panel();
            detailsGroupBox = new GroupBox();
            unitNameTextBox = new TextBox();
            groupNameTextBox = new TextBox();
            firmwareTextBox = new TextBox();
            uptimeTextBox = new TextBox();
            label1 = new Label();
            label2 = new Label();
            label3 = new Label();
            label4 = new Label();
            parameterListView = new ListView();
            parameterColumnHeader = new ColumnHeader();
            valueColumnHeader = new ColumnHeader();
            buttonPanel = new Panel();
            cancelButton = new Button();
            okButton = new Button();
            detailPanel.SuspendLayout();
            detailsGroupBox.SuspendLayout();
            buttonPanel.SuspendLayout();
            SuspendLayout();
            detailPanel.Controls.Add(detailsGroupBox);
            detailPanel.Dock = DockStyle.Top;
            detailPanel.Name = "detailPanel";
            detailPanel.Padding = new Padding(5);
            detailPanel.Size = new Size(397, 140);
            detailPanel.TabIndex = 0;
            detailsGroupBox.Controls.Add(unitNameTextBox);
            detailsGroupBox.Controls.Add(groupNameTextBox);
            detailsGroupBox.Controls.Add(firmwareTextBox);
            detailsGroupBox.Controls.Add(uptimeTextBox);
            detailsGroupBox.Controls.Add(label1);
            detailsGroupBox.Controls.Add(label2);
            detailsGroupBox.Controls.Add(label3);
            detailsGroupBox.Controls.Add(label4);
            detailsGroupBox.Dock = DockStyle.Fill;
            detailsGroupBox.Name = "detailsGroupBox";
            detailsGroupBox.TabIndex = 0;
            detailsGroupBox.TabStop = false;
            detailsGroupBox.Text = "Unit Details";
            label1.AutoSize = true;
            label1.Location = new Point(7, 22);
            label1.Name = "label1";
            label1.Text = "Unit Name:";
            label2.AutoSize = true;
            label2.Location = new Point(7, 49);
            label2.Name = "label2";
            label2.Text = "Group Name:";
            label3.AutoSize = true;
            label3.Location = new Point(7, 76);
            label3.Name = "label3";
            label3.Text = "Firmware:";
            label4.AutoSize = true;
            label4.Location = new Point(7, 103);
            label4.Name = "label4";
            label4.Text = "Uptime:";
            unitNameTextBox.Location = new Point(117, 19);
            unitNameTextBox.MaxLength = 15;
            unitNameTextBox.Name = "unitNameTextBox";
            unitNameTextBox.Size = new Size(260, 20);
            unitNameTextBox.TabIndex = 0;
            unitNameTextBox.TextChanged += unitNameTextBox_TextChanged;
            groupNameTextBox.Location = new Point(117, 46);
            groupNameTextBox.MaxLength = 15;
            groupNameTextBox.Name = "groupNameTextBox";
            groupNameTextBox.Size = new Size(260, 20);
            groupNameTextBox.TabIndex = 1;
            groupNameTextBox.TextChanged += groupNameTextBox_TextChanged;
            firmwareTextBox.Location = new Point(117, 73);
            firmwareTextBox.Name = "firmwareTextBox";
            firmwareTextBox.ReadOnly = true;
            firmwareTextBox.Size = new Size(260, 20);
            firmwareTextBox.TabStop = false;
            uptimeTextBox.Location = new Point(117, 100);
            uptimeTextBox.Name = "uptimeTextBox";
            uptimeTextBox.ReadOnly = true;
            uptimeTextBox.Size = new Size(260, 20);
            uptimeTextBox.TabStop = false;
            parameterListView.Columns.AddRange(new[] { parameterColumnHeader, valueColumnHeader });
            parameterListView.Dock = DockStyle.Fill;
            parameterListView.FullRowSelect = true;
            parameterListView.Name = "parameterListView";
            parameterListView.TabIndex = 1;
            parameterListView.View = View.Details;
            parameterColumnHeader.Text = "Parameter";
            parameterColumnHeader.Width = 150;
            valueColumnHeader.Text = "Value";
            valueColumnHeader.Width = 220;
            buttonPanel.Controls.Add(cancelButton);
            buttonPanel.Controls.Add(okButton);
            buttonPanel.Dock = DockStyle.Bottom;
            buttonPanel.Name = "buttonPanel";
            buttonPanel.Size = new Size(397, 28);
            buttonPanel.TabIndex = 2;
            cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new Point(319, 2);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new Size(75, 23);
            cancelButton.TabIndex = 4;
            cancelButton.Text = "&Cancel";
            cancelButton.UseVisualStyleBackColor = true;
            okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            okButton.Location = new Point(238, 2);
            okButton.Name = "okButton";
            okButton.Size = new Size(75, 23);
            okButton.TabIndex = 3;
            okButton.Text = "&OK";
            okButton.UseVisualStyleBackColor = true;
            okButton.Click += okButton_Click;
            AcceptButton = okButton;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = cancelButton;
            ClientSize = new Size(397, 420);
            Controls.Add(parameterListView);
            Controls.Add(detailPanel);
            Controls.Add(buttonPanel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "UnitDetailForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Unit Details";
            detailPanel.ResumeLayout(false);
            detailsGroupBox.ResumeLayout(false);
            detailsGroupBox.PerformLayout();
            buttonPanel.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
