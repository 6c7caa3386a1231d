/*
 * A dialog shows each patrol customer as a checkbox row and sends each checkbox change to the
 * server as a filter request. Load fills the list from the caller's customer list and only then
 * lets the check handler act. The handler confirms before unchecking, calls setPatrolFilter with 1
 * or 0, and keeps each checkbox and its customer's Enabled flag the same. Cancel only closes the
 * dialog, since each change has already been sent when it was made.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace VelbeNor
{
    /// <summary>
    /// Lists the patrol's customers with an alert checkbox for each. It edits the caller's
    /// PatrolCustomer objects in place, so Enabled changes remain visible after the dialog closes.
    /// </summary>
    public class frmCustomers : Form
    {
        private API m_api;
        private List<PatrolCustomer> m_customers;
        private string m_idvigilance;
        private bool m_customersLoaded;
        private System.ComponentModel.IContainer components;
        private ListView listViewCustomers;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private Button buttonCancel;
        private Label label1;

        /// <summary>
        /// The ref parameter is never reassigned, so m_customers is the same list object the caller
        /// holds.
        /// </summary>
        public frmCustomers(ref List<PatrolCustomer> customers, API api, string idvigilance)
        {
            InitializeComponent();
            m_api = api;
            m_customers = customers;
            m_idvigilance = idvigilance;
            m_customersLoaded = false;
        }

        private void frmCustomers_Load(object sender, EventArgs e)
        {            
            foreach (PatrolCustomer customer in m_customers)
            {
                ListViewItem item = new ListViewItem(customer.IdCustomer);
                item.SubItems.Add(customer.Description);
                item.Checked = customer.Enabled;
                // Tag keeps the customer object on its row, so the check handler reads and updates
                // it without searching the list.
                item.Tag = customer;

                listViewCustomers.Items.Add(item);
            }

            // Adding checked items raises ItemChecked. The handler ignores events until this flag
            // is set, so filling the list sends no filter requests.
            m_customersLoaded = true;
        }

        private void listViewCustomers_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            if (!m_customersLoaded)
            {
                return;
            }

            PatrolCustomer customer = (PatrolCustomer)e.Item.Tag;

            // Setting Checked back after a No answer raises this event again. The item then
            // matches Enabled and returns here.
            if (customer.Enabled == e.Item.Checked)
            {
                return;
            }

            // Only unchecking asks for confirmation; checking goes straight to the server.
            if (!e.Item.Checked)
            {
                if (MessageBox.Show(Properties.strings.frmCustomerLabelDisableWarning1 + customer.IdCustomer + Properties.strings.frmCustomerLabelDisableWarning2, "talsaRen", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                {
                    e.Item.Checked = true;
                    return;
                }
            }

            // Enabled follows the checkbox only when the server accepts the change; otherwise the
            // checkbox goes back to Enabled.
            if (m_api.setPatrolFilter(m_idvigilance, customer.IdCustomer, e.Item.Checked ? 1 : 0))
            {
                customer.Enabled = e.Item.Checked;
            }
            else
            {
                // Example: Enabled is true, the user unchecks and answers Yes, and the server
                // refuses, so Checked returns to true; the event this raises stops at the equality
                // check.
                e.Item.Checked = customer.Enabled;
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
        /// Sizes and texts come from the form's resources, and this method attaches the Load and
        /// ItemChecked handlers.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmCustomers));
            this.listViewCustomers = new System.Windows.Forms.ListView();
            this.columnHeader1 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.columnHeader2 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.buttonCancel = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // listViewCustomers
            // 
            resources.ApplyResources(this.listViewCustomers, "listViewCustomers");
            this.listViewCustomers.CheckBoxes = true;
            this.listViewCustomers.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
            this.listViewCustomers.FullRowSelect = true;
            this.listViewCustomers.HideSelection = false;
            this.listViewCustomers.Name = "listViewCustomers";
            this.listViewCustomers.UseCompatibleStateImageBehavior = false;
            this.listViewCustomers.View = System.Windows.Forms.View.Details;
            this.listViewCustomers.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.listViewCustomers_ItemChecked);
            // 
            // columnHeader1
            // 
            resources.ApplyResources(this.columnHeader1, "columnHeader1");
            // 
            // columnHeader2
            // 
            resources.ApplyResources(this.columnHeader2, "columnHeader2");
            // 
            // buttonCancel
            // 
            resources.ApplyResources(this.buttonCancel, "buttonCancel");
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // frmCustomers
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.Controls.Add(this.label1);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.listViewCustomers);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmCustomers";
            this.Load += new System.EventHandler(this.frmCustomers_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
