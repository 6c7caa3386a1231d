using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        readonly string m_machineKey = VelbeNor.Utils.makeMachineKey();

        public ClientTests()
        {
            m_folder = Path.Combine(Path.GetTempPath(), "velbenor-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(m_folder);
            VelbeNor.Program.AppDataPath = m_folder;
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
            Private.Call(form, "timerMain_Tick", null, EventArgs.Empty);
        }

        static frmMain Open(Gui gui)
        {
            frmMain form = new frmMain();
            form.Show();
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
                Tick(form);
                Assert.Contains(m_machineKey, Status(form));

                StandIn.Register(m_machineKey);
                Tick(form);
                Assert.Contains("Centrale Nord", Status(form));
                Assert.Equal(new[] { "C1", "C2", "C3" }, Customers(form).Items.Cast<ListViewItem>().Select(i => i.Text).OrderBy(t => t));
            });
        }
    }
}
