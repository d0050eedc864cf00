/*
 * Shows the units that answer a discovery in a list and keeps a status column up to date for each
 * one. Discovery replies arrive on the library's thread and are posted to the window's thread.
 * There each row is added and a thread-pool poll of that unit's status is queued. The poll's
 * result is posted back and raised as UnitStatusChanged, which the form handles itself to fill the
 * row. The network and details buttons read the selected unit's parameters and show a dialog while
 * holding the same per-unit lock the polls take. Both then discover again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CyneTro;
using CyneTro.Messaging;

namespace Telronex {
    /// <summary>
    /// Lists the units that answer a discovery with their status, and opens the network and unit
    /// dialogs for the selected one.
    /// </summary>
    public class MainForm : Form {
        private ListView unitListView;
        private ColumnHeader nameColumnHeader;
        private ColumnHeader groupColumnHeader;
        private ColumnHeader addressColumnHeader;
        private ColumnHeader modelColumnHeader;
        private ColumnHeader firmwareColumnHeader;
        private ColumnHeader uptimeColumnHeader;
        private ColumnHeader statusColumnHeader;
        private Panel buttonPanel;
        private Button discoverButton;
        private Button networkButton;
        private Button detailsButton;

        /// <summary>
        /// One lock per unit address: the library waits for one reply per unit at a time, so a
        /// status poll and a dialog never ask the same unit at once.
        /// </summary>
        private readonly Dictionary<string, object> unitLocks = new Dictionary<string, object>();

        /// <summary>
        /// Captured in OnLoad on the window's thread; both the discovery handler and every poll
        /// post their results through it.
        /// </summary>
        private SynchronizationContext context;

        public MainForm() {
            InitializeComponent();
            CyneTro.CyneTro.Discovered += CyneTro_Discovered;
            // The form handles its own event, so the status cell is filled through the same path
            // any outside subscriber sees.
            UnitStatusChanged += MainForm_UnitStatusChanged;
        }

        /// <summary>
        /// Raised on the window's thread when a unit's status has been polled.
        /// </summary>
        public event EventHandler<UnitStatusEventArgs> UnitStatusChanged;

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            // Taken before Discover, because the first replies are posted through this context.
            context = SynchronizationContext.Current;
            Discover();
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            CyneTro.CyneTro.Discovered -= CyneTro_Discovered;
            base.OnFormClosed(e);
        }

        private void Discover() {
            // Clearing the rows does not stop polls already queued. Their results find no row
            // whose Tag is their object and are dropped in MainForm_UnitStatusChanged.
            unitListView.Items.Clear();
            CyneTro.CyneTro.Discover();
        }

        private object LockFor(DiscoveryInformation info) {
            // The lock makes look-up-or-add atomic between pool threads and the window's thread.
            // The key is the address text, so a unit rediscovered at the same address gets the
            // same lock object, even though each discovery builds a new DiscoveryInformation.
            lock (unitLocks) {
                string key = info.UnitIPAddress.ToString();
                if (!unitLocks.ContainsKey(key))
                    unitLocks[key] = new object();
                return unitLocks[key];
            }
        }

        private void CyneTro_Discovered(object sender, DiscoveredEventArgs e) {
            // raised on the library's thread
            var info = new DiscoveryInformation(e);
            context.Post(state => AddUnit(info), null);
        }

        private void AddUnit(DiscoveryInformation info) {
            // The empty last cell belongs to the Status column and stays empty until this unit's
            // poll posts back. The cells must stay in column order.
            var item = new ListViewItem(new[] { info.UnitName, info.GroupName, info.UnitIPAddress.ToString(), info.ModelName, info.FirmwareVersion, info.Uptime, string.Empty });
            item.Tag = info;
            unitListView.Items.Add(item);
            ThreadPool.QueueUserWorkItem(PollStatus, new UnitStatusData(info, context));
        }

        private void PollStatus(object state) {
            var data = (UnitStatusData)state;
            DiscoveryInformation info = data.DiscoveryInformation;
            RTStatus status = null;
            try {
                // Waits while a dialog for this unit is open, since ShowUnitDialog holds the same
                // lock for the dialog's whole life.
                lock (LockFor(info))
                    status = CyneTro.CyneTro.GetStatus(info.UnitIPAddress.ToString());
            }
            catch (Exception) {
                // the unit could not be reached; reported below as no reply
            }

            // A thrown call leaves status null, so the row shows "Unknown, No reply".
            info.OnOffState = status == null ? "Unknown" : status.LEDStatus ? "On" : "Off";
            info.ErrorState = status == null ? "No reply" : status.VoltageStatus ? "OK" : "Voltage fault";
            data.SynchronisationContext.Post(s => OnUnitStatusChanged(new UnitStatusEventArgs(info)), null);
        }

        protected virtual void OnUnitStatusChanged(UnitStatusEventArgs e) {
            if (UnitStatusChanged != null)
                UnitStatusChanged(this, e);
        }

        private void MainForm_UnitStatusChanged(object sender, UnitStatusEventArgs e) {
            // Rows are matched by reference on Tag, not by address.
            ListViewItem item = unitListView.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Tag == e.DiscoveryInformation);
            if (item != null)
                item.SubItems[statusColumnHeader.Index].Text = string.Format("{0}, {1}", e.DiscoveryInformation.OnOffState, e.DiscoveryInformation.ErrorState);
        }

        private void unitListView_ColumnClick(object sender, ColumnClickEventArgs e) {
            unitListView.ListViewItemSorter = new ColumnSorter(e.Column);
        }

        private void networkButton_Click(object sender, EventArgs e) {
            ShowUnitDialog(info => new NetworkConfigurationForm(info));
        }

        private void detailsButton_Click(object sender, EventArgs e) {
            ShowUnitDialog(info => new UnitDetailForm(info));
        }

        private void discoverButton_Click(object sender, EventArgs e) {
            Discover();
        }

        /// <summary>
        /// Reads the selected unit's parameters, which the coordinators are built on, shows the
        /// dialog, and discovers again so the list shows what it changed.
        /// </summary>
        private void ShowUnitDialog(Func<DiscoveryInformation, Form> create) {
            if (unitListView.SelectedItems.Count == 0)
                return;
            var info = (DiscoveryInformation)unitListView.SelectedItems[0].Tag;

            try {
                // The lock is held across ShowDialog, so polls of this unit block until the dialog
                // closes.
                lock (LockFor(info)) {
                    info.Parameters = CyneTro.CyneTro.GetParams(info.UnitIPAddress.ToString())
                        .Where(p => p != null)
                        .ToDictionary(p => p.Name);
                    using (Form form = create(info))
                        form.ShowDialog(this);
                }
            }
            catch (Exception ex) {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            // Runs after OK, Cancel or an error alike.
            Discover();
        }

        /// <summary>
        /// The list view is added to Controls before the bottom panel, so it is docked last and
        /// fills the space the panel leaves.
        /// </summary>
        private void InitializeComponent() {
            unitListView = new ListView();
            nameColumnHeader = new ColumnHeader();
            groupColumnHeader = new ColumnHeader();
            addressColumnHeader = new ColumnHeader();
            modelColumnHeader = new ColumnHeader();
            firmwareColumnHeader = new ColumnHeader();
            uptimeColumnHeader = new ColumnHeader();
            statusColumnHeader = new ColumnHeader();
            buttonPanel = new Panel();
            discoverButton = new Button();
            networkButton = new Button();
            detailsButton = new Button();
            buttonPanel.SuspendLayout();
            SuspendLayout();
            unitListView.Columns.AddRange(new[] { nameColumnHeader, groupColumnHeader, addressColumnHeader, modelColumnHeader, firmwareColumnHeader, uptimeColumnHeader, statusColumnHeader });
            unitListView.Dock = DockStyle.Fill;
            unitListView.FullRowSelect = true;
            unitListView.HideSelection = false;
            unitListView.MultiSelect = false;
            unitListView.Name = "unitListView";
            unitListView.TabIndex = 0;
            unitListView.View = View.Details;
            unitListView.ColumnClick += unitListView_ColumnClick;
            nameColumnHeader.Text = "Name";
            nameColumnHeader.Width = 110;
            groupColumnHeader.Text = "Group";
            groupColumnHeader.Width = 90;
            addressColumnHeader.Text = "Address";
            addressColumnHeader.Width = 95;
            modelColumnHeader.Text = "Model";
            modelColumnHeader.Width = 95;
            firmwareColumnHeader.Text = "Firmware";
            firmwareColumnHeader.Width = 95;
            uptimeColumnHeader.Text = "Uptime";
            uptimeColumnHeader.Width = 80;
            statusColumnHeader.Text = "Status";
            statusColumnHeader.Width = 100;
            buttonPanel.Controls.Add(detailsButton);
            buttonPanel.Controls.Add(networkButton);
            buttonPanel.Controls.Add(discoverButton);
            buttonPanel.Dock = DockStyle.Bottom;
            buttonPanel.Name = "buttonPanel";
            buttonPanel.Size = new Size(684, 32);
            buttonPanel.TabIndex = 1;
            discoverButton.Location = new Point(6, 4);
            discoverButton.Name = "discoverButton";
            discoverButton.Size = new Size(90, 23);
            discoverButton.TabIndex = 0;
            discoverButton.Text = "&Discover";
            discoverButton.UseVisualStyleBackColor = true;
            discoverButton.Click += discoverButton_Click;
            networkButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            networkButton.Location = new Point(458, 4);
            networkButton.Name = "networkButton";
            networkButton.Size = new Size(110, 23);
            networkButton.TabIndex = 1;
            networkButton.Text = "&Network...";
            networkButton.UseVisualStyleBackColor = true;
            networkButton.Click += networkButton_Click;
            detailsButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            detailsButton.Location = new Point(574, 4);
            detailsButton.Name = "detailsButton";
            detailsButton.Size = new Size(104, 23);
            detailsButton.TabIndex = 2;
            detailsButton.Text = "Unit &Details...";
            detailsButton.UseVisualStyleBackColor = true;
            detailsButton.Click += detailsButton_Click;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(684, 300);
            Controls.Add(unitListView);
            Controls.Add(buttonPanel);
            Name = "MainForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Telronex";
            buttonPanel.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
