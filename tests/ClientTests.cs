/*
 * Drives frmMain as Program.Main creates it, each test inside Gui.Run with a gui helper that waits
 * for conditions, supplies message box answers and acts on forms as they open. Private controls
 * and handlers are reached by name through Private.Get and Private.Call, so renaming a field or
 * handler in frmMain breaks these tests only when they run. Timer ticks are called directly, so
 * each test decides when the form polls. Each test gets its own temporary data folder and stored
 * preferences with popups, sound, blink and the day limit switched off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using VelbeNor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// VelbeNor's jobs through frmMain as Program.Main creates it, against the alarm server
    /// stand-in, under a display.
    /// </summary>
    public class ClientTests : IDisposable
    {
        readonly string m_folder;
        /// <summary>
        /// The same key is passed to StandIn.Reset; tests that need it unregistered call
        /// StandIn.Reset(null) at their start.
        /// </summary>
        readonly string m_machineKey = VelbeNor.Utils.makeMachineKey();

        public ClientTests()
        {
            // xUnit builds a new instance per test, so each test gets its own folder; the GUID's
            // "N" form is 32 hex digits without hyphens, and Dispose removes the folder with all
            // its files.
            m_folder = Path.Combine(Path.GetTempPath(), "velbenor-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(m_folder);
            // Set before any form is created, so the files the form writes go into this folder.
            VelbeNor.Program.AppDataPath = m_folder;
            // Each setter writes the registry, and the values outlive a test, so every constructor
            // writes them again; for example, StartMinimized set true by one test is put back to
            // false here.
            Setting settings = new Setting();
            settings.StartMinimized = false;
            settings.EnablePopup = false;
            settings.EnablePlaySound = false;
            settings.EnableBlink = false;
            settings.DayLimit = 0;
            StandIn.Reset(m_machineKey);
        }

        public void Dispose()
        {
            Directory.Delete(m_folder, true);
        }

        static ListView Customers(frmMain form)
        {
            return Private.Get<ListView>(form, "listViewCustomers");
        }

        static ListView Rids(frmMain form)
        {
            return Private.Get<ListView>(form, "listViewRids");
        }

        static string Status(frmMain form)
        {
            return Private.Get<ToolStripStatusLabel>(form, "toolStripStatusLabel1").Text;
        }

        static void Tick(frmMain form)
        {
            // Runs the timer handler once with a null sender, in place of the interval elapsing.
            Private.Call(form, "timerMain_Tick", null, EventArgs.Empty);
        }

        static frmMain Open(Gui gui)
        {
            frmMain form = new frmMain();
            form.Show();
            // Either condition ends the wait: a loaded list, or a status text such as the
            // unregistered-key message or an error code.
            gui.WaitFor(() => Customers(form).Items.Count > 0 || Status(form) != "");
            return form;
        }

        [Fact]
        public void CheckInShowsTheKeyUntilRegisteredThenLoadsTheCustomers()
        {
            StandIn.Reset(null);
            Gui.Run(gui =>
            {
                frmMain form = Open(gui);
                Assert.Contains(m_machineKey, Status(form));
                // A tick while still unregistered checks in again and keeps showing the key.
                Tick(form);
                Assert.Contains(m_machineKey, Status(form));

                // After registration the very next tick loads the customers; OrderBy makes the
                // check independent of the list's sort.
                StandIn.Register(m_machineKey);
                Tick(form);
                Assert.Contains("Centrale Nord", Status(form));
                Assert.Equal(new[] { "C1", "C2", "C3" }, Customers(form).Items.Cast<ListViewItem>().Select(i => i.Text).OrderBy(t => t));
            });
        }

        [Fact]
        public void ACustomerListErrorIsShownAndRetriedAtTheNextTick()
        {
            // Removing the first customer's description attribute makes the customer list fail:
            // the status carries "500" and no rows appear. After StandIn.Reset the next tick
            // retries, and both the list view and the private m_customers list then hold exactly
            // three customers.
            StandIn.Edit(data => data.Element("customers").Elements().First().Attribute("description").Remove());
            Gui.Run(gui =>
            {
                frmMain form = Open(gui);
                Assert.Contains("500", Status(form));
                Assert.Equal(0, Customers(form).Items.Count);

                StandIn.Reset(m_machineKey);
                Tick(form);
                Assert.Contains("Centrale Nord", Status(form));
                Assert.Equal(3, Customers(form).Items.Count);
                Assert.Equal(3, Private.Get<List<PatrolCustomer>>(form, "m_customers").Count);
            });
        }

        static frmMain OpenLoaded(Gui gui)
        {
            frmMain form = Open(gui);
            // Three is the number of customers StandIn.Reset provides, as the check-in test shows.
            gui.WaitFor(() => Customers(form).Items.Count == 3);
            return form;
        }

        static void Select(Gui gui, frmMain form, string idCustomer)
        {
            Customers(form).Items.Cast<ListViewItem>().First(i => i.Text == idCustomer).Selected = true;
            // Setting Selected raises the list view's selection events; DoEvents lets the queued
            // messages be handled before the caller reads the events list.
            Application.DoEvents();
        }

        static PatrolRid[] ListedRids(frmMain form)
        {
            // Each events row keeps its PatrolRid in Tag, which the assertions read instead of the
            // shown text.
            return Rids(form).Items.Cast<ListViewItem>().Select(i => (PatrolRid)i.Tag).ToArray();
        }

        [Fact]
        public void StartsMinimizedAndInTheStoredDataFolderWhenTheSettingsSaySo()
        {
            // The setter stores the value and frmMain reads it in its constructor, so WindowState
            // is already Minimized before the form is shown.
            new Setting().StartMinimized = true;
            Gui.Run(gui => Assert.Equal(FormWindowState.Minimized, new frmMain().WindowState));

            // Program.Main shows the form. With no update to offer, no message box opens while it
            // loads, so the form is closed only once it has loaded.
            new Setting().AppDataFolder = m_folder + "/chosen";
            StandIn.Edit(data => data.Element("updates").RemoveNodes());
            try
            {
                Gui.Run(gui =>
                {
                    // Registered before Main runs, since Main shows the form itself; Main is
                    // non-public and static, hence the reflection call.
                    gui.OnForm<frmMain>(form => form.Close());
                    typeof(VelbeNor.Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                });
                // Main replaced the constructor's temporary path with the stored AppDataFolder.
                Assert.Equal(m_folder + "/chosen", VelbeNor.Program.AppDataPath);
            }
            finally
            {
                // Removes the stored folder so later tests keep their own temporary path; passing
                // false means no exception if the value is already gone.
                Registry.CurrentUser.OpenSubKey("SOFTWARE\\VelbeNor", true).DeleteValue("AppDataFolder", false);
            }
        }

        [Fact]
        public void ListsACustomersEventsWithTimeTypeObjectNameAndThumbnail()
        {
            // An extra event for C1, 3600 seconds before StandIn.Now, next to the 101 and 103 it
            // already has.
            StandIn.AddEvents(StandIn.Event(105, "C1", StandIn.Now - 3600));
            Gui.Run(gui =>
            {
                frmMain form = OpenLoaded(gui);
                Select(gui, form, "C1");
                Assert.Equal(new[] { 101, 103, 105 }, ListedRids(form).Select(r => r.IdTvccRid).OrderBy(i => i));
                ListViewItem first = Rids(form).Items.Cast<ListViewItem>().First(i => ((PatrolRid)i.Tag).IdTvccRid == 101);
                // The object name and thumbnail arrive after the row is listed, so the test waits
                // for both; column 1 is Timet's ToString, column 2 the type and column 3 the
                // object name.
                gui.WaitFor(() => first.SubItems[3].Text == "Ingresso principale" && first.ImageIndex > 1);
                Assert.Equal(((PatrolRid)first.Tag).Timet.ToString(), first.SubItems[1].Text);
                Assert.Equal("IP", first.SubItems[2].Text);

                // With a day limit, older events are left out.
                Private.Get<Setting>(form, "m_settings").DayLimit = 1;
                // Selecting another customer and back reloads C1's events under the one-day limit:
                // the hour-old 105 stays while 101 and 103 drop out.
                Select(gui, form, "C2");
                Select(gui, form, "C1");
                Assert.Equal(new[] { 105 }, ListedRids(form).Select(r => r.IdTvccRid));
            });
        }

        [Fact]
        public void AColumnClickSortsByThatColumnAndASecondOneReverses()
        {
            Gui.Run(gui =>
            {
                frmMain form = OpenLoaded(gui);
                // Column 1 of the customer list sorts ascending on the first click and descending
                // on the second; column 1 of the events list likewise puts 101 before 103, then
                // reverses.
                Private.Call(form, "listViewCustomers_ColumnClick", null, new ColumnClickEventArgs(1));
                Assert.Equal(new[] { "C1", "C2", "C3" }, Customers(form).Items.Cast<ListViewItem>().Select(i => i.Text));
                Private.Call(form, "listViewCustomers_ColumnClick", null, new ColumnClickEventArgs(1));
                Assert.Equal(new[] { "C3", "C2", "C1" }, Customers(form).Items.Cast<ListViewItem>().Select(i => i.Text));

                Select(gui, form, "C1");
                Private.Call(form, "listViewRids_ColumnClick", null, new ColumnClickEventArgs(1));
                Assert.Equal(new[] { 101, 103 }, ListedRids(form).Select(r => r.IdTvccRid));
                Private.Call(form, "listViewRids_ColumnClick", null, new ColumnClickEventArgs(1));
                Assert.Equal(new[] { 103, 101 }, ListedRids(form).Select(r => r.IdTvccRid));
            });
        }

        [Fact]
        public void NewEventsReachTheirCustomerAndAnUnknownCustomerIsAdded()
        {
            Gui.Run(gui =>
            {
                frmMain form = OpenLoaded(gui);
                Select(gui, form, "C1");
                StandIn.AddCustomer("C9", "Cliente C9");
                StandIn.AddEvents(StandIn.Event(105, "C1", StandIn.Now), StandIn.Event(106, "C9", StandIn.Now));
                Tick(form);
                Tick(form);

                ListViewItem added = Customers(form).Items.Cast<ListViewItem>().Single(i => i.Text == "C9");
                Assert.Equal("Cliente C9", added.SubItems[1].Text);
                // Yellow marks a customer with unseen events, both the added C9 and the already
                // listed C1.
                Assert.Equal(System.Drawing.Color.Yellow, added.BackColor);
                Assert.Equal(System.Drawing.Color.Yellow, Customers(form).Items.Cast<ListViewItem>().Single(i => i.Text == "C1").BackColor);
                Assert.True(((PatrolCustomer)added.Tag).IsNew());

                // The shown customer's new event appears at once, flagged new.
                ListViewItem row = Rids(form).Items.Cast<ListViewItem>().Single(i => ((PatrolRid)i.Tag).IdTvccRid == 105);
                Assert.Equal(System.Drawing.Color.Yellow, row.BackColor);
                Assert.True(((PatrolRid)row.Tag).IsNew());

                // Selecting the customer clears its highlight.
                Select(gui, form, "C9");
                Assert.False(((PatrolCustomer)added.Tag).IsNew());
                Assert.Equal(System.Drawing.Color.White, added.BackColor);
            });
        }

        [Fact]
        public void DoubleClickWritesTheClipAndTheEventIsNoLongerNew()
        {
            Gui.Run(gui =>
            {
                frmMain form = OpenLoaded(gui);
                Select(gui, form, "C1");
                StandIn.AddEvents(StandIn.Event(105, "C1", StandIn.Now));
                Tick(form);
                ListViewItem row = Rids(form).Items.Cast<ListViewItem>().Single(i => ((PatrolRid)i.Tag).IdTvccRid == 105);
                // Selecting the row and waiting for its image index to rise above 1 comes before
                // the double click; a one-byte base64 snapshot gives the rid snapshot data to be
                // cleared.
                row.Selected = true;
                gui.WaitFor(() => row.ImageIndex > 1);
                PatrolRid rid = (PatrolRid)row.Tag;
                rid.SetSnapshotData(Convert.ToBase64String(new byte[] { 1 }));
                Private.Call(form, "listViewRids_DoubleClick", null, EventArgs.Empty);

                // The double click writes the clip under the rid's FileName in the data folder,
                // marks the rid seen, and drops both its video and snapshot data.
                Assert.Equal("blank clip\n", File.ReadAllText(VelbeNor.Program.AppDataPath + "\\" + rid.FileName));
                Assert.False(rid.IsNew());
                Assert.Equal(System.Drawing.Color.White, row.BackColor);
                Assert.Null(rid.VideoData);
                Assert.Null(rid.SnapshotData);
            });
        }

        [Fact]
        public void SwitchingACustomersAlertsOffAsksFirstAndTellsTheServer()
        {
            Gui.Run(gui =>
            {
                frmMain form = OpenLoaded(gui);
                // Taken from the form's own list, so changes made in the dialog show on this
                // object.
                PatrolCustomer c1 = Private.Get<List<PatrolCustomer>>(form, "m_customers").Single(c => c.IdCustomer == "C1");
                gui.OnForm<frmCustomers>(dialog =>
                {
                    ListViewItem item = dialog.Controls.Find("listViewCustomers", true).Cast<ListView>().Single()
                        .Items.Cast<ListViewItem>().Single(i => i.Text == "C1");
                    // Unchecking asks first: with No the box is checked again and the customer
                    // stays enabled; with Yes it is disabled and the enabled attribute reads "0",
                    // and checking it again sets "1".
                    gui.Answer = DialogResult.No;
                    item.Checked = false;
                    Assert.True(item.Checked);
                    Assert.True(c1.Enabled);

                    gui.Answer = DialogResult.Yes;
                    item.Checked = false;
                    Assert.False(c1.Enabled);
                    Assert.Equal("0", Enabled("C1"));

                    item.Checked = true;
                    Assert.True(c1.Enabled);
                    Assert.Equal("1", Enabled("C1"));
                    dialog.Close();
                });
                // The handler opens frmCustomers, and the OnForm action above runs while it is
                // open; afterwards the last message box text names C1.
                Private.Call(form, "toolStripMenuItemCustomers_Click", null, EventArgs.Empty);
                Assert.Contains("C1", gui.LastMessage);
            });
        }

        static string Enabled(string idCustomer)
        {
            // Reads the enabled attribute from StandIn.Data, the server-side data, not the
            // client's copy.
            return (string)StandIn.Data.Element("customers").Elements().Single(c => (string)c.Attribute("idcustomer") == idCustomer).Attribute("enabled");
        }

        [Fact]
        public void ANewerVersionIsOfferedAndOpened()
        {
            string script = Path.Combine(m_folder, "setup.sh");
            // The script only creates the marker file "opened" in the test folder; chmod makes it
            // runnable, so opening the offered path runs it.
            File.WriteAllText(script, "#!/bin/sh\ntouch " + m_folder + "/opened\n");
            System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
            // The newest entry is offered, whatever the order.
            StandIn.Edit(data => data.Element("updates").Add(new System.Xml.Linq.XElement("update",
                new System.Xml.Linq.XAttribute("version", "99.0.0.0"), new System.Xml.Linq.XAttribute("path", script)),
                new System.Xml.Linq.XElement("update",
                new System.Xml.Linq.XAttribute("version", "50.0.0.0"), new System.Xml.Linq.XAttribute("path", "/nonexistent"))));
            Gui.Run(gui =>
            {
                gui.Answer = DialogResult.Yes;
                frmMain form = Open(gui);
                Assert.Contains("99.0.0.0", gui.LastMessage);
                gui.WaitFor(() => File.Exists(m_folder + "/opened"));
            });
        }

        [Fact]
        public void APreferenceChangedInTheDialogIsReadBackByANewSetting()
        {
            Gui.Run(gui =>
            {
                frmMain form = Open(gui);
                // Values are typed into the dialog's controls and OK is clicked, so buttonOK_Click
                // saves only these two changed values.
                gui.OnForm<frmSettings>(dialog =>
                {
                    ((NumericUpDown)dialog.Controls.Find("numericUpDownDayLimit", true)[0]).Value = 7;
                    ((CheckBox)dialog.Controls.Find("checkBoxEnableBlink", true)[0]).Checked = true;
                    ((Button)dialog.Controls.Find("buttonOK", true)[0]).PerformClick();
                });
                // Opens the settings dialog; the form's m_settings holds 7 after it closes,
                // because the dialog writes to that same object.
                Private.Call(form, "toolStripMenuItemSettings_Click", null, EventArgs.Empty);
                Assert.Equal(7, Private.Get<Setting>(form, "m_settings").DayLimit);
            });
            // A fresh Setting reads from the registry, showing the values were stored and not only
            // kept in memory.
            Setting reread = new Setting();
            Assert.Equal(7, reread.DayLimit);
            Assert.True(reread.EnableBlink);

            // A value that the key lacks reads as a new key's default.
            RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\VelbeNor", true);
            key.DeleteValue("EnablePlaySound", false);
            key.DeleteValue("PopupLimit", false);
            key.DeleteValue("PopupTimeLimit", false);
            key.Close();
            reread = new Setting();
            Assert.True(reread.EnablePlaySound);
            Assert.Equal(10, reread.PopupLimit);
            Assert.Equal(5, reread.PopupTimeLimit);
        }

        [Fact]
        public void PopupsStayWithinTheLimitAndCloseOnClickOrAfterTheTimeLimit()
        {
            Gui.Run(gui =>
            {
                frmMain form = OpenLoaded(gui);
                // Changes go to the form's own Setting, so they take effect without the dialog.
                Setting settings = Private.Get<Setting>(form, "m_settings");
                settings.EnablePopup = true;
                settings.EnablePopupLimit = true;
                settings.PopupLimit = 2;
                settings.EnablePopupTimeLimit = false;
                // Three new events with a limit of 2 open only two popups; clicking one closes it
                // and leaves one.
                StandIn.AddEvents(StandIn.Event(105, "C1", StandIn.Now), StandIn.Event(106, "C2", StandIn.Now), StandIn.Event(107, "C1", StandIn.Now));
                Tick(form);
                List<frmPopup> popups = Application.OpenForms.OfType<frmPopup>().ToList();
                Assert.Equal(2, popups.Count);

                Private.Call(popups[0], "frmPopup_Click", null, EventArgs.Empty);
                Assert.Single(Application.OpenForms.OfType<frmPopup>());

                // With a one-second time limit, the next event's popup makes two open, and then
                // one of them closes by itself.
                settings.EnablePopupTimeLimit = true;
                settings.PopupTimeLimit = 1;
                StandIn.AddEvents(StandIn.Event(108, "C2", StandIn.Now));
                Tick(form);
                Assert.Equal(2, Application.OpenForms.OfType<frmPopup>().Count());
                gui.WaitFor(() => Application.OpenForms.OfType<frmPopup>().Count() == 1, 5);
            });
        }
    }
}
