/*
 * A Windows Forms dialog for switching a discovered unit between DHCP and a static IP address with
 * subnet mask. A coordinator built from the discovery information holds the pending settings. The
 * radio button and the Leave handlers of the address and mask boxes copy edits into it as they
 * happen, and OK asks it to save. The form answers the coordinator's OnBeginSave event with a
 * confirmation prompt that can cancel. The dialog closes only when Save returns true, and an
 * exception is shown in an error box while the dialog stays open.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Telronex {
    public class NetworkConfigurationForm : Form {
        private IContainer components;

        private Panel mainPanel;
        private Panel settingsPanel;
        private GroupBox settingsGroupBox;
        private Panel detailPanel;
        private GroupBox detailsGroupBox;
        private Panel buttonPanel;
        private Button cancelButton;
        private Button okButton;
        private TextBox subnetMaskTextBox;
        private TextBox ipAddressTextBox;
        private Label label4;
        private Label label3;
        private RadioButton ipRadioButton;
        private RadioButton dhcpRadioButton;
        private TextBox unitNameTextBox;
        private TextBox currentIPTextBox;
        private Label label2;
        private Label label1;

        public NetworkConfigurationForm(DiscoveryInformation info) {
            InitializeComponent();
            Coordinator = new NetworkConfigurationFormCoordinator(info);
            // The handler is attached before the form can be shown, so any save started from OK
            // can reach the confirmation prompt.
            Coordinator.OnBeginSave += BeginSave;

            unitNameTextBox.Text = Coordinator.UnitName;
            currentIPTextBox.Text = Coordinator.UnitIPAddress;
        }

        private NetworkConfigurationFormCoordinator Coordinator { get; set; }

        private void ipAddressTextBox_KeyPress(object sender, KeyPressEventArgs e) {
            // Only digits, '.' and backspace get through. The subnet mask box shares this
            // filter.
            e.Handled = !(char.IsNumber(e.KeyChar) || e.KeyChar == '.' || e.KeyChar == (char)Keys.Back);
        }

        private void ipAddressTextBox_Leave(object sender, EventArgs e) {
            Coordinator.UnitIPAddress = ipAddressTextBox.Text;
            if (string.IsNullOrWhiteSpace(subnetMaskTextBox.Text) && Coordinator.IsValidIPAddress(ipAddressTextBox.Text)) {
                subnetMaskTextBox.Text = "255.255.255.0";
            }
        }

        private void subnetMaskTextBox_Leave(object sender, EventArgs e) {
            Coordinator.SubnetMask = subnetMaskTextBox.Text;
        }

        /// <summary>
        /// Only this radio button has a CheckedChanged handler. Choosing DHCP unchecks it, so this
        /// one handler disables both boxes and sets UseDHCP either way.
        /// </summary>
        private void ipRadioButton_CheckedChanged(object sender, EventArgs e) {
            subnetMaskTextBox.Enabled = ipRadioButton.Checked;
            ipAddressTextBox.Enabled = ipRadioButton.Checked;
            Coordinator.UseDHCP = !ipRadioButton.Checked;
        }

        private void okButton_Click(object sender, EventArgs e) {
            // Enter presses OK while the box being edited keeps the focus, so its Leave has not
            // run yet.
            if (ActiveControl == ipAddressTextBox)
                ipAddressTextBox_Leave(sender, e);
            if (ActiveControl == subnetMaskTextBox)
                subnetMaskTextBox_Leave(sender, e);
            try {
                // When Save returns false the dialog stays open with the user's entries intact.
                if (Coordinator.Save())
                    Close();
            }
            catch (Exception ex) {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        private void BeginSave(object sender, CancelEventArgs e) {
            if (ShowSettings.DontWarnNetworkChanges)
                return;

            var resultTuple = MessageBoxForm.ShowDialog("This will change the network configuration of the unit which can result in a loss of communications. Please click OK to continue or Cancel to return the previous screen.", "Confirm Changes");
            if (resultTuple.Item1 == DialogResult.Cancel)
                e.Cancel = true;
            // The second value is stored whether the user chose OK or Cancel.
            ShowSettings.DontWarnNetworkChanges = resultTuple.Item2;
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Enter reaches okButton_Click through AcceptButton. The Cancel button closes the dialog
        /// through its DialogResult without calling Save.
        /// </summary>
        private void InitializeComponent() {
            var resources = new ComponentResourceManager(typeof(NetworkConfigurationForm));
            mainPanel = new Panel();
            settingsPanel = new Panel();
            settingsGroupBox = new GroupBox();
            subnetMaskTextBox = new TextBox();
            ipAddressTextBox = new TextBox();
            label4 = new Label();
            label3 = new Label();
            ipRadioButton = new RadioButton();
            dhcpRadioButton = new RadioButton();
            detailPanel = new Panel();
            detailsGroupBox = new GroupBox();
            unitNameTextBox = new TextBox();
            currentIPTextBox = new TextBox();
            label2 = new Label();
            label1 = new Label();
            buttonPanel = new Panel();
            cancelButton = new Button();
            okButton = new Button();
            mainPanel.SuspendLayout();
            settingsPanel.SuspendLayout();
            settingsGroupBox.SuspendLayout();
            detailPanel.SuspendLayout();
            detailsGroupBox.SuspendLayout();
            buttonPanel.SuspendLayout();
            SuspendLayout();
            mainPanel.Controls.Add(settingsPanel);
            mainPanel.Controls.Add(detailPanel);
            mainPanel.Controls.Add(buttonPanel);
            mainPanel.Dock = DockStyle.Fill;
            mainPanel.Location = new Point(0, 0);
            mainPanel.Name = "mainPanel";
            mainPanel.Size = new Size(397, 248);
            mainPanel.TabIndex = 0;
            settingsPanel.Controls.Add(settingsGroupBox);
            settingsPanel.Dock = DockStyle.Fill;
            settingsPanel.Location = new Point(0, 88);
            settingsPanel.Name = "settingsPanel";
            settingsPanel.Padding = new Padding(5);
            settingsPanel.Size = new Size(397, 132);
            settingsPanel.TabIndex = 2;
            settingsGroupBox.Controls.Add(subnetMaskTextBox);
            settingsGroupBox.Controls.Add(ipAddressTextBox);
            settingsGroupBox.Controls.Add(label4);
            settingsGroupBox.Controls.Add(label3);
            settingsGroupBox.Controls.Add(ipRadioButton);
            settingsGroupBox.Controls.Add(dhcpRadioButton);
            settingsGroupBox.Dock = DockStyle.Fill;
            settingsGroupBox.Location = new Point(5, 5);
            settingsGroupBox.Name = "settingsGroupBox";
            settingsGroupBox.Size = new Size(387, 122);
            settingsGroupBox.TabIndex = 1;
            settingsGroupBox.TabStop = false;
            settingsGroupBox.Text = "Network Settings";
            subnetMaskTextBox.Location = new Point(117, 91);
            subnetMaskTextBox.MaxLength = 15;
            subnetMaskTextBox.Name = "subnetMaskTextBox";
            subnetMaskTextBox.Size = new Size(260, 20);
            subnetMaskTextBox.TabIndex = 3;
            subnetMaskTextBox.KeyPress += ipAddressTextBox_KeyPress;
            subnetMaskTextBox.Leave += subnetMaskTextBox_Leave;
            ipAddressTextBox.Location = new Point(117, 65);
            ipAddressTextBox.MaxLength = 15;
            ipAddressTextBox.Name = "ipAddressTextBox";
            ipAddressTextBox.Size = new Size(260, 20);
            ipAddressTextBox.TabIndex = 2;
            ipAddressTextBox.KeyPress += ipAddressTextBox_KeyPress;
            ipAddressTextBox.Leave += ipAddressTextBox_Leave;
            label4.AutoSize = true;
            label4.Location = new Point(28, 68);
            label4.Name = "label4";
            label4.Size = new Size(61, 13);
            label4.TabIndex = 3;
            label4.Text = "IP Address:";
            label3.AutoSize = true;
            label3.Location = new Point(28, 94);
            label3.Name = "label3";
            label3.Size = new Size(73, 13);
            label3.TabIndex = 2;
            label3.Text = "Subnet Mask:";
            ipRadioButton.AutoSize = true;
            ipRadioButton.Checked = true;
            ipRadioButton.Location = new Point(10, 42);
            ipRadioButton.Name = "ipRadioButton";
            ipRadioButton.Size = new Size(162, 17);
            ipRadioButton.TabIndex = 0;
            ipRadioButton.TabStop = true;
            ipRadioButton.Text = "Use the following IP address:";
            ipRadioButton.UseVisualStyleBackColor = true;
            ipRadioButton.CheckedChanged += ipRadioButton_CheckedChanged;
            dhcpRadioButton.AutoSize = true;
            dhcpRadioButton.Location = new Point(10, 19);
            dhcpRadioButton.Name = "dhcpRadioButton";
            dhcpRadioButton.Size = new Size(232, 17);
            dhcpRadioButton.TabIndex = 1;
            dhcpRadioButton.TabStop = true;
            dhcpRadioButton.Text = "Obtain IP address automatically (use DHCP)";
            dhcpRadioButton.UseVisualStyleBackColor = true;
            detailPanel.Controls.Add(detailsGroupBox);
            detailPanel.Dock = DockStyle.Top;
            detailPanel.Location = new Point(0, 0);
            detailPanel.Name = "detailPanel";
            detailPanel.Padding = new Padding(5);
            detailPanel.Size = new Size(397, 88);
            detailPanel.TabIndex = 1;
            detailsGroupBox.Controls.Add(unitNameTextBox);
            detailsGroupBox.Controls.Add(currentIPTextBox);
            detailsGroupBox.Controls.Add(label2);
            detailsGroupBox.Controls.Add(label1);
            detailsGroupBox.Dock = DockStyle.Fill;
            detailsGroupBox.Location = new Point(5, 5);
            detailsGroupBox.Name = "detailsGroupBox";
            detailsGroupBox.Size = new Size(387, 78);
            detailsGroupBox.TabIndex = 0;
            detailsGroupBox.TabStop = false;
            detailsGroupBox.Text = "Unit Details";
            unitNameTextBox.Location = new Point(117, 19);
            unitNameTextBox.Name = "unitNameTextBox";
            unitNameTextBox.ReadOnly = true;
            unitNameTextBox.Size = new Size(260, 20);
            unitNameTextBox.TabIndex = 3;
            unitNameTextBox.TabStop = false;
            currentIPTextBox.Location = new Point(117, 46);
            currentIPTextBox.Name = "currentIPTextBox";
            currentIPTextBox.ReadOnly = true;
            currentIPTextBox.Size = new Size(260, 20);
            currentIPTextBox.TabIndex = 2;
            currentIPTextBox.TabStop = false;
            label2.AutoSize = true;
            label2.Location = new Point(7, 22);
            label2.Name = "label2";
            label2.Size = new Size(60, 13);
            label2.TabIndex = 1;
            label2.Text = "Unit Name:";
            label1.AutoSize = true;
            label1.Location = new Point(7, 49);
            label1.Name = "label1";
            label1.Size = new Size(98, 13);
            label1.TabIndex = 0;
            label1.Text = "Current IP Address:";
            buttonPanel.Controls.Add(cancelButton);
            buttonPanel.Controls.Add(okButton);
            buttonPanel.Dock = DockStyle.Bottom;
            buttonPanel.Location = new Point(0, 220);
            buttonPanel.Name = "buttonPanel";
            buttonPanel.Size = new Size(397, 28);
            buttonPanel.TabIndex = 2;
            cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new Point(319, 2);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new Size(75, 23);
            cancelButton.TabIndex = 5;
            cancelButton.Text = "&Cancel";
            cancelButton.UseVisualStyleBackColor = true;
            okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            okButton.Location = new Point(238, 2);
            okButton.Name = "okButton";
            okButton.Size = new Size(75, 23);
            okButton.TabIndex = 4;
            okButton.Text = "&OK";
            okButton.UseVisualStyleBackColor = true;
            okButton.Click += okButton_Click;
            AcceptButton = okButton;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = cancelButton;
            ClientSize = new Size(397, 248);
            Controls.Add(mainPanel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "NetworkConfigurationForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Network Configuration";
            mainPanel.ResumeLayout(false);
            settingsPanel.ResumeLayout(false);
            settingsGroupBox.ResumeLayout(false);
            settingsGroupBox.PerformLayout();
            detailPanel.ResumeLayout(false);
            detailsGroupBox.ResumeLayout(false);
            detailsGroupBox.PerformLayout();
            buttonPanel.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
