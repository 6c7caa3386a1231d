/*
 * Drives a polling client for a server from one window. Two flags move a five second timer from
 * check-in to loading customers to polling, and every server call goes through one API object with
 * the id that check-in returned. Customers and their events are kept in m_customers and mirrored
 * into two list views whose items carry the model object in Tag, which is how selections and
 * updates map back to the data. Yellow marks what has not been looked at yet; selecting a customer
 * or opening an event's clip turns it white again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace VelbeNor
{
    /// <summary>
    /// The guard's main window. Every tick of its 5 second timer does one step: check the station
    /// in until it is registered, then load the customers and their events, then poll for new
    /// events and raise the alerts that the settings ask for.
    /// </summary>
    public class frmMain : Form
    {
        private API m_api;
        private Setting m_settings;
        private List<PatrolCustomer> m_customers;
        private string m_machineKey;
        /// <summary>
        /// Filled through ref by checkin and passed to every later API call; it stays empty until
        /// checkin fills it.
        /// </summary>
        private string m_idvigilance;
        private string m_nameVigilance;
        /// <summary>
        /// m_registered and m_customersLoaded are the timer's whole state. Both only ever go from
        /// false to true, so once the customers have loaded, every tick polls.
        /// </summary>
        private bool m_registered;
        private bool m_customersLoaded;
        /// <summary>
        /// Popups still open, in the order they were shown. Their count caps new popups and sets
        /// how high the next one stacks.
        /// </summary>
        private List<frmPopup> m_popups;
        private ListViewCustomerColumnSorter m_customerSorter;
        private ListViewRidColumnSorter m_ridSorter;
        private System.ComponentModel.IContainer components;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem toolStripMenuItemCustomers;
        private ToolStripMenuItem toolStripMenuItemSettings;
        private ListView listViewCustomers;
        private ColumnHeader columnHeaderCustomer;
        private ColumnHeader columnHeaderDescription;
        private ListView listViewRids;
        private ColumnHeader columnHeaderImage;
        private ColumnHeader columnHeaderTime;
        private ColumnHeader columnHeaderType;
        private ColumnHeader columnHeaderObject;
        private ImageList imageListRids;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel toolStripStatusLabel1;
        private Timer timerMain;

        public frmMain()
        {
            InitializeComponent();
            m_api = new API();
            m_settings = new Setting();
            m_customers = new List<PatrolCustomer>();
            // Computed once and reused for every check-in and for the status line shown while
            // unregistered.
            m_machineKey = Utils.makeMachineKey();
            m_idvigilance = "";
            m_nameVigilance = "";
            m_registered = false;
            m_customersLoaded = false;
            m_popups = new List<frmPopup>();

            m_customerSorter = new ListViewCustomerColumnSorter();
            listViewCustomers.ListViewItemSorter = m_customerSorter;
            m_ridSorter = new ListViewRidColumnSorter();
            listViewRids.ListViewItemSorter = m_ridSorter;

            if (m_settings.StartMinimized)
                WindowState = FormWindowState.Minimized;
        }

        /// <summary>
        /// The update check runs first. Check-in then runs once here, so a station that is already
        /// registered loads its customers at start rather than after the first five seconds.
        /// </summary>
        private void frmMain_Load(object sender, EventArgs e)
        {
            checkUpdate();
            checkin();
            timerMain.Start();
        }

        /// <summary>
        /// One step a tick: the check-in while unregistered, the customer list until it has loaded,
        /// then the poll for new events.
        /// </summary>
        internal void timerMain_Tick(object sender, EventArgs e)
        {
            if (!m_registered)
                checkin();
            else if (!m_customersLoaded)
                loadCustomers();
            else
                checkNewRids();
        }

        /// <summary>
        /// Offers the newest version that the server lists above the running one.
        /// </summary>
        private void checkUpdate()
        {
            string runningVersion = typeof(frmMain).Assembly.GetName().Version.ToString();
            string version = runningVersion;
            string path = "";

            if (m_api.checkUpdate(ref version, ref path) && version != runningVersion)
            {
                if (MessageBox.Show(string.Format(Properties.strings.frmMainUpdateQuestion, version, path), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    try
                    {
                        // Opens path through the shell; a failure is only shown in the status
                        // line.
                        Process.Start(path);
                    }
                    catch (Exception ex)
                    {
                        toolStripStatusLabel1.Text = ex.Message;
                    }
                }
            }
        }

        /// <summary>
        /// While the server does not know the machine key, the status line shows it so that the
        /// station can be registered; the next tick tries again.
        /// </summary>
        private void checkin()
        {
            // On success the id and name come back through the ref fields, and the customers load
            // at once, in the same tick.
            if (m_api.checkin(m_machineKey, ref m_idvigilance, ref m_nameVigilance))
            {
                m_registered = true;
                toolStripStatusLabel1.Text = Properties.strings.frmMainStatusRegistered + m_nameVigilance;
                loadCustomers();
            }
            else
            {
                toolStripStatusLabel1.Text = Properties.strings.frmMainStatusNotRegistered + m_machineKey;
            }
        }

        /// <summary>
        /// getPatrolInfo appends, so a retry starts from an empty list. Loading each customer's
        /// events also raises the API's mark, so that later polls start after them.
        /// </summary>
        private void loadCustomers()
        {
            try
            {
                m_customers.Clear();
                listViewCustomers.Items.Clear();
                listViewRids.Items.Clear();

                // On failure m_customersLoaded stays false, so the next tick calls this again.
                if (!m_api.getPatrolInfo(m_idvigilance, m_customers))
                    return;

                foreach (PatrolCustomer customer in m_customers)
                {
                    m_api.getPatrolCustomerRids(m_idvigilance, customer, customer.LastIdTvccRid);
                    listViewCustomers.Items.Add(makeCustomerItem(customer));
                }

                // Set only after every customer's events have loaded. An exception on any of them
                // leaves it false, and the whole list is reloaded on a later tick.
                m_customersLoaded = true;
                toolStripStatusLabel1.Text = Properties.strings.frmMainStatusRegistered + m_nameVigilance;
            }
            catch (Exception ex)
            {
                toolStripStatusLabel1.Text = ex.Message;
            }
        }

        /// <summary>
        /// Tag holds the customer itself; selectedCustomer and findItem map items back to it by
        /// reference. A customer that IsNew starts yellow.
        /// </summary>
        private ListViewItem makeCustomerItem(PatrolCustomer customer)
        {
            ListViewItem item = new ListViewItem(customer.IdCustomer);
            item.SubItems.Add(customer.Description);
            item.Tag = customer;
            item.BackColor = customer.IsNew() ? Color.Yellow : Color.White;
            return item;
        }

        /// <summary>
        /// Returns null when nothing is selected. MultiSelect is off, so index 0 is the only
        /// selection.
        /// </summary>
        private PatrolCustomer selectedCustomer()
        {
            if (listViewCustomers.SelectedItems.Count == 0)
                return null;
            return (PatrolCustomer)listViewCustomers.SelectedItems[0].Tag;
        }

        /// <summary>
        /// Each new event goes to its customer, which is added first when the list lacks it. Events
        /// already held are skipped.
        /// </summary>
        private void checkNewRids()
        {
            List<PatrolRid> rids = new List<PatrolRid>();
            m_api.getPatrolUpdate(m_idvigilance, rids);

            List<PatrolRid> newRids = new List<PatrolRid>();
            foreach (PatrolRid rid in rids)
            {
                PatrolCustomer customer = m_customers.Find(c => c.IdCustomer == rid.IdCustomer);
                ListViewItem customerItem;
                if (customer == null)
                {
                    customer = new PatrolCustomer(rid.IdCustomer, rid.Description, true);
                    m_customers.Add(customer);
                    customerItem = listViewCustomers.Items.Add(makeCustomerItem(customer));
                }
                else
                {
                    customerItem = findItem(listViewCustomers, customer);
                }

                if (customer.GetRid(rid.IdTvccRid) != null)
                    continue;

                // The stored event is built from the fetched one and bound to the local customer.
                // The customer and its row stay yellow until the customer is selected.
                PatrolRid newRid = new PatrolRid(rid, customer);
                customer.AddPatrolRid(newRid);
                customer.SetIsNew();
                customerItem.BackColor = Color.Yellow;
                newRids.Add(newRid);

                // Only the customer on show gets the row at once; other customers show it when
                // selected.
                if (customer == selectedCustomer())
                    listViewRids.Items.Add(Utils.makeListViewItem(m_api, this, newRid, customer, m_idvigilance, imageListRids));
            }

            // Alerts fire once per poll, not once per event. Three new events give one flash, one
            // sound and up to three popups.
            if (newRids.Count == 0)
                return;

            if (m_settings.EnableBlink)
                Utils.FlashWindow(Handle, true);
            if (m_settings.EnablePlaySound)
                Program.PlayDefaultSound();
            if (m_settings.EnablePopup)
                showPopups(newRids);
        }

        /// <summary>
        /// Compares Tag by reference and returns the first match, or null.
        /// </summary>
        private static ListViewItem findItem(ListView listView, object tag)
        {
            foreach (ListViewItem item in listView.Items)
            {
                if (item.Tag == tag)
                    return item;
            }
            return null;
        }

        /// <summary>
        /// One popup per new event; with EnablePopupLimit, no more than PopupLimit are open at once.
        /// </summary>
        private void showPopups(List<PatrolRid> newRids)
        {
            foreach (PatrolRid rid in newRids)
            {
                // Once the limit is reached, the remaining events get no popup; they are still
                // stored and highlighted.
                if (m_settings.EnablePopupLimit && m_popups.Count >= m_settings.PopupLimit)
                    return;

                // A time limit of 0 is passed when EnablePopupTimeLimit is off, so the popup stays
                // until it is clicked.
                frmPopup popup = new frmPopup(this, rid, m_settings.EnablePopupTimeLimit ? m_settings.PopupTimeLimit : 0);
                // Removing the popup on close frees a slot under the limit and lowers the count
                // used for stacking.
                popup.FormClosed += (s, e) => m_popups.Remove(popup);
                Rectangle area = Screen.PrimaryScreen.WorkingArea;
                // Popups stack upward from the bottom right of the primary working area. With two
                // open and height h, the third goes at area.Bottom - 3h.
                popup.Location = new Point(area.Right - popup.Width, area.Bottom - popup.Height * (m_popups.Count + 1));
                m_popups.Add(popup);
                popup.Show();
            }
        }

        /// <summary>
        /// Shows the selected customer's events, within the last DayLimit days when it is above 0.
        /// Selecting the customer clears its highlight.
        /// </summary>
        private void listViewCustomers_SelectedIndexChanged(object sender, EventArgs e)
        {
            PatrolCustomer customer = selectedCustomer();
            if (customer == null)
                return;

            customer.ResetIsNew();
            listViewCustomers.SelectedItems[0].BackColor = Color.White;

            // BeginUpdate and EndUpdate keep the list from repainting for each added row.
            listViewRids.BeginUpdate();
            listViewRids.Items.Clear();
            IEnumerator<PatrolRid> rids = customer.RidEnumerator;
            while (rids.MoveNext())
            {
                PatrolRid rid = rids.Current;
                // Example: with DayLimit 7, events older than seven days before now are skipped; 0
                // or less shows every event.
                if (m_settings.DayLimit > 0 && rid.Timet < DateTime.Now.AddDays(-m_settings.DayLimit))
                    continue;
                listViewRids.Items.Add(Utils.makeListViewItem(m_api, this, rid, customer, m_idvigilance, imageListRids));
            }
            listViewRids.EndUpdate();
        }

        /// <summary>
        /// Fetches the clip, writes it to the data folder and opens it. The event is then no longer
        /// new and its buffers are freed.
        /// </summary>
        private void listViewRids_DoubleClick(object sender, EventArgs e)
        {
            PatrolCustomer customer = selectedCustomer();
            if (customer == null || listViewRids.SelectedItems.Count == 0)
                return;

            ListViewItem item = listViewRids.SelectedItems[0];
            PatrolRid rid = (PatrolRid)item.Tag;
            try
            {
                // WriteToFileSystem returns the path of the written clip, which the shell then
                // opens.
                if (m_api.getPatrolVideo(m_idvigilance, customer, rid))
                    Process.Start(rid.WriteToFileSystem());
            }
            catch (Exception ex)
            {
                toolStripStatusLabel1.Text = ex.Message;
            }

            // These run whether the fetch succeeded, failed or threw, so the row always turns
            // white and the buffers are released.
            rid.ResetIsNew();
            item.BackColor = Color.White;
            rid.RedeemMemory();
        }

        /// <summary>
        /// A click on the sorted column reverses the order; a click on another column sorts by it.
        /// </summary>
        private void listViewCustomers_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            if (e.Column == m_customerSorter.SortColumn)
                m_customerSorter.Order = m_customerSorter.Order == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
            else
            {
                m_customerSorter.SortColumn = e.Column;
                m_customerSorter.Order = SortOrder.Ascending;
            }
            listViewCustomers.Sort();
        }

        /// <summary>
        /// Same toggle rule as the customer list, applied to the event list's own sorter.
        /// </summary>
        private void listViewRids_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            if (e.Column == m_ridSorter.SortColumn)
                m_ridSorter.Order = m_ridSorter.Order == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
            else
            {
                m_ridSorter.SortColumn = e.Column;
                m_ridSorter.Order = SortOrder.Ascending;
            }
            listViewRids.Sort();
        }

        private void toolStripMenuItemCustomers_Click(object sender, EventArgs e)
        {
            // m_customers is passed by ref, so the dialog may replace the list this form polls
            // into. The call blocks until the dialog closes.
            frmCustomers form = new frmCustomers(ref m_customers, m_api, m_idvigilance);
            form.ShowDialog(this);
        }

        private void toolStripMenuItemSettings_Click(object sender, EventArgs e)
        {
            // The dialog receives m_settings, whose options checkNewRids, showPopups and the
            // selection handler read.
            frmSettings form = new frmSettings(m_settings);
            form.ShowDialog(this);
        }

        /// <summary>
        /// Brings the window back to the front, as a click on a popup asks.
        /// </summary>
        public void ShowToFront()
        {
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        /// <summary>
        /// components holds imageListRids and timerMain, so disposing the form also disposes the
        /// timer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// listViewRids is added to Controls first so that, docked Fill, it takes the space left
        /// over by the edge-docked controls added after it.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.toolStripMenuItemCustomers = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemSettings = new System.Windows.Forms.ToolStripMenuItem();
            this.listViewCustomers = new System.Windows.Forms.ListView();
            this.columnHeaderCustomer = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.columnHeaderDescription = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.listViewRids = new System.Windows.Forms.ListView();
            this.columnHeaderImage = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.columnHeaderTime = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.columnHeaderType = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.columnHeaderObject = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.imageListRids = new System.Windows.Forms.ImageList(this.components);
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.timerMain = new System.Windows.Forms.Timer(this.components);
            this.menuStrip1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItemCustomers,
            this.toolStripMenuItemSettings});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(784, 24);
            // 
            // toolStripMenuItemCustomers
            // 
            this.toolStripMenuItemCustomers.Name = "toolStripMenuItemCustomers";
            this.toolStripMenuItemCustomers.Text = Properties.strings.frmMainMenuCustomers;
            this.toolStripMenuItemCustomers.Click += new System.EventHandler(this.toolStripMenuItemCustomers_Click);
            // 
            // toolStripMenuItemSettings
            // 
            this.toolStripMenuItemSettings.Name = "toolStripMenuItemSettings";
            this.toolStripMenuItemSettings.Text = Properties.strings.frmMainMenuSettings;
            this.toolStripMenuItemSettings.Click += new System.EventHandler(this.toolStripMenuItemSettings_Click);
            // 
            // listViewCustomers
            // 
            this.listViewCustomers.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeaderCustomer,
            this.columnHeaderDescription});
            this.listViewCustomers.Dock = System.Windows.Forms.DockStyle.Left;
            this.listViewCustomers.FullRowSelect = true;
            this.listViewCustomers.HideSelection = false;
            this.listViewCustomers.MultiSelect = false;
            this.listViewCustomers.Name = "listViewCustomers";
            this.listViewCustomers.Size = new System.Drawing.Size(260, 515);
            this.listViewCustomers.UseCompatibleStateImageBehavior = false;
            this.listViewCustomers.View = System.Windows.Forms.View.Details;
            this.listViewCustomers.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.listViewCustomers_ColumnClick);
            this.listViewCustomers.SelectedIndexChanged += new System.EventHandler(this.listViewCustomers_SelectedIndexChanged);
            // 
            // columnHeaderCustomer
            // 
            this.columnHeaderCustomer.Text = Properties.strings.frmMainColumnCustomer;
            this.columnHeaderCustomer.Width = 80;
            // 
            // columnHeaderDescription
            // 
            this.columnHeaderDescription.Text = Properties.strings.frmMainColumnDescription;
            this.columnHeaderDescription.Width = 170;
            // 
            // listViewRids
            // 
            this.listViewRids.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeaderImage,
            this.columnHeaderTime,
            this.columnHeaderType,
            this.columnHeaderObject});
            this.listViewRids.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listViewRids.FullRowSelect = true;
            this.listViewRids.HideSelection = false;
            this.listViewRids.MultiSelect = false;
            this.listViewRids.Name = "listViewRids";
            this.listViewRids.SmallImageList = this.imageListRids;
            this.listViewRids.UseCompatibleStateImageBehavior = false;
            this.listViewRids.View = System.Windows.Forms.View.Details;
            this.listViewRids.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.listViewRids_ColumnClick);
            this.listViewRids.DoubleClick += new System.EventHandler(this.listViewRids_DoubleClick);
            // 
            // columnHeaderImage
            // 
            this.columnHeaderImage.Text = Properties.strings.frmMainColumnImage;
            this.columnHeaderImage.Width = 90;
            // 
            // columnHeaderTime
            // 
            this.columnHeaderTime.Text = Properties.strings.frmMainColumnTime;
            this.columnHeaderTime.Width = 150;
            // 
            // columnHeaderType
            // 
            this.columnHeaderType.Text = Properties.strings.frmMainColumnType;
            this.columnHeaderType.Width = 70;
            // 
            // columnHeaderObject
            // 
            this.columnHeaderObject.Text = Properties.strings.frmMainColumnObject;
            this.columnHeaderObject.Width = 180;
            // 
            // imageListRids: index 0 a blank image, index 1 the "no snapshot yet" image that every
            // PatrolRid starts with. Snapshots are appended after them.
            // 
            this.imageListRids.ColorDepth = System.Windows.Forms.ColorDepth.Depth24Bit;
            this.imageListRids.ImageSize = new System.Drawing.Size(64, 48);
            this.imageListRids.Images.Add(new System.Drawing.Bitmap(64, 48));
            this.imageListRids.Images.Add(new System.Drawing.Bitmap(64, 48));
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1});
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(784, 22);
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Spring = true;
            this.toolStripStatusLabel1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // timerMain: the service's period.
            // 
            this.timerMain.Interval = 5000;
            this.timerMain.Tick += new System.EventHandler(this.timerMain_Tick);
            // 
            // frmMain
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(784, 561);
            this.Controls.Add(this.listViewRids);
            this.Controls.Add(this.listViewCustomers);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "frmMain";
            this.Text = Properties.strings.frmMainTitle;
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
