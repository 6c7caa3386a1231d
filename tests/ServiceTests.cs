/*
 * Drives the MelmeLix service class through OnStart, OnStop and its timer handler, then checks the
 * registry values, event log lines and data files it leaves. Each test gets its own data folder
 * and an empty LocalMachine settings key. It reads only the log entries written after its
 * constructor ran.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;
using Service = MelmeLix.MelmeLix;

namespace Tests
{
    /// <summary>
    /// MelmeLix's jobs through the real service class, started and stopped as the service host
    /// does, against the alarm server stand-in. Its timer is stopped after the start and each tick
    /// is run by the test, so that the steps come in a known order.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        readonly string m_folder;
        readonly string m_machineKey = MelmeLix.Utils.makeMachineKey();
        /// <summary>
        /// The event log keeps entries from earlier tests, so NewLog skips this many to return only
        /// this test's lines.
        /// </summary>
        readonly int m_logStart;

        public ServiceTests()
        {
            m_folder = Path.Combine(Path.GetTempPath(), "melmelix-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(m_folder + "/data");
            MelmeLix.Program.AppDataPath = m_folder + "/data";
            MelmeLix.Program.ManifestDataPath = m_folder + "/data";
            // Removing the key lets OnStart create the settings afresh; false means no exception
            // when the key is already gone.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\MelmeLix", false);
            StandIn.Reset(m_machineKey);
            m_logStart = Log().Count;
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\MelmeLix", false);
            Directory.Delete(m_folder, true);
        }

        static List<string> Log()
        {
            if (!EventLog.Exists("DRAMEVANVideoLog"))
                return new List<string>();
            // Trailing NUL and space characters are trimmed so messages compare exactly with the
            // expected strings.
            return new EventLog("DRAMEVANVideoLog").Entries.Cast<EventLogEntry>().Select(e => e.Message.TrimEnd('\0', ' ')).ToList();
        }

        List<string> NewLog()
        {
            return Log().Skip(m_logStart).ToList();
        }

        static Service Start()
        {
            Service service = new Service();
            // OnStart is protected, so it is called by name with an empty argument list.
            Private.Call(service, "OnStart", new object[] { new string[0] });
            Private.Get<System.Timers.Timer>(service, "m_timer").Stop();
            return service;
        }

        static void Tick(Service service)
        {
            Private.Call(service, "M_timer_Elapsed", null, null);
        }

        static object Stored(string name)
        {
            // GetValue returns an object, so numeric checks go through Convert.ToInt32.
            return Registry.LocalMachine.OpenSubKey("SOFTWARE\\MelmeLix").GetValue(name);
        }

        string DataFile(string name)
        {
            return MelmeLix.Program.AppDataPath + "\\" + name;
        }

        [Fact]
        public void StartCreatesTheSettingsAndLogsTheMachineKeyThenStopLogs()
        {
            Service service = Start();
            // A first start stores LastIdTvccRid 0 and both paths taken from Program; the machine
            // key is 20 upper-case hex digits and the same on every call.
            Assert.Equal(0, Convert.ToInt32(Stored("LastIdTvccRid")));
            Assert.Equal(m_folder + "/data", Stored("RepositoriesPath"));
            Assert.Equal(m_folder + "/data", Stored("ManifestPath"));
            Assert.Matches("^[0-9A-F]{20}$", m_machineKey);
            Assert.Equal(m_machineKey, MelmeLix.Utils.makeMachineKey());
            Assert.Contains("Started. Machine key=" + m_machineKey + " RepoPath=" + m_folder + "/data", NewLog());
            Private.Call(service, "OnStop");
            Assert.Equal("Stopped", NewLog().Last());

            // A later start reads the stored folder.
            Registry.LocalMachine.OpenSubKey("SOFTWARE\\MelmeLix", true).SetValue("RepositoriesPath", m_folder + "/other");
            Start();
            Assert.Equal(m_folder + "/other", MelmeLix.Program.AppDataPath);
        }

        [Fact]
        public void ChecksInOnEveryTickUntilTheKeyIsRegistered()
        {
            StandIn.Reset(null);
            Service service = Start();
            Tick(service);
            Tick(service);
            // Each unregistered tick logs one check-in line, so two ticks give two, and no
            // "Registered." line appears until StandIn.Register.
            Assert.Equal(2, NewLog().Count(m => m == "Unregistered. Check for activation, machineKey=" + m_machineKey));
            Assert.DoesNotContain(NewLog(), m => m.StartsWith("Registered."));

            StandIn.Register(m_machineKey);
            Tick(service);
            Assert.Contains("Registered. Id Vigilance=12 [Centrale Nord]", NewLog());
        }

        [Fact]
        public void PollsFromTheStoredLastIdAndResumesAfterItOnRestart()
        {
            Service service = Start();
            Tick(service);
            Tick(service);
            // Two ticks after a fresh start report the three StandIn.Reset events and store 103.
            // After a stop and start the service polls from that stored id, so only the new 105 is
            // found.
            Assert.Contains("Registered. Found 3 new rids, lastIdTvccRid=103", NewLog());
            Assert.Equal(103, Convert.ToInt32(Stored("LastIdTvccRid")));
            Private.Call(service, "OnStop");

            StandIn.AddEvents(StandIn.Event(105, "C2", StandIn.Now));
            service = Start();
            Tick(service);
            Tick(service);
            Assert.Contains("Registered. Found 1 new rids, lastIdTvccRid=105", NewLog());
            Assert.Equal(105, Convert.ToInt32(Stored("LastIdTvccRid")));
        }

        [Fact]
        public void DownloadsSnapshotVideoAndPreviewAndAddsTheManifestEntry()
        {
            // An afternoon event's names carry the 24-hour clock.
            StandIn.AddEvents(StandIn.Event(106, "C2", new DateTimeOffset(new DateTime(2026, 12, 14, 15, 30, 0, DateTimeKind.Local)).ToUnixTimeSeconds()));
            Service service = Start();
            Tick(service);
            Tick(service);

            // Data file names join the Stamp of the event time, the customer id and the rid id
            // with underscores, followed by _snapshot.jpg, _video.mp4 or _preview.mp4.
            string prefix = Stamp(1765700000) + "_C1_101";
            Assert.Equal(File.ReadAllBytes("/tmp/alarmserver/media/blank.jpg"), File.ReadAllBytes(DataFile(prefix + "_snapshot.jpg")));
            Assert.Equal("blank clip\n", File.ReadAllText(DataFile(prefix + "_video.mp4")));
            Assert.Equal("blank preview\n", File.ReadAllText(DataFile(prefix + "_preview.mp4")));
            Assert.True(File.Exists(DataFile("202612141530_C2_106_snapshot.jpg")));
            XElement manifest = XElement.Parse(File.ReadAllText(DataFile("manifest.xml")));
            // The manifest lists the rids in id order, each carrying its customer's description.
            Assert.Equal(new[] { "101", "102", "103", "106" }, manifest.Elements("rid").Select(r => (string)r.Attribute("id")));
            Assert.Equal("Banca Centro", (string)manifest.Elements("rid").First().Attribute("description"));

            // 103 has no video, so it stays queued and is asked for again.
            Assert.Equal(new[] { 103 }, Private.Get<List<MelmeLix.PatrolRid>>(service, "m_rids").Select(r => r.IdTvccRid));

            // A manifest without its root fails the pass that appends to it; once it is mended,
            // the next pass goes on.
            File.WriteAllText(DataFile("manifest.xml"), "<other/>");
            long now = StandIn.Now;
            StandIn.AddEvents(StandIn.Event(107, "C1", now));
            // The tick that appends 107 throws on the foreign root; with the file deleted, the
            // next tick completes 107 and writes its video.
            Assert.ThrowsAny<Exception>(() => Tick(service));
            File.Delete(DataFile("manifest.xml"));
            Tick(service);
            Assert.Equal("blank clip\n", File.ReadAllText(DataFile(Stamp(now) + "_C1_107_video.mp4")));
        }

        static string Stamp(long timet)
        {
            // The epoch DateTime has unspecified Kind, which ToLocalTime treats as UTC, so the
            // stamp is the local wall time of the Unix seconds in yyyyMMddHHmm form, matching the
            // file names in any time zone.
            return new DateTime(1970, 1, 1).AddSeconds(timet).ToLocalTime().ToString("yyyyMMddHHmm");
        }

        [Fact]
        public void RepliesWithStatusZeroOrAMissingElementGiveFalse()
        {
            // An unknown key makes checkin return false and leaves id as it was. After a real
            // check-in fills id, an event id the server does not know gives false for its
            // snapshot.
            MelmeLix.API api = new MelmeLix.API();
            string id = "", name = "";
            Assert.False(api.checkin("UNKNOWNKEY", ref id, ref name));
            Assert.Equal("", id);

            Assert.True(api.checkin(m_machineKey, ref id, ref name));
            MelmeLix.PatrolRid unknown = new MelmeLix.PatrolRid(XElementNode(StandIn.Event(999, "C1", 0)));
            Assert.False(api.getPatrolSnapshot(id, unknown));

            // The client's address replies under another root element.
            typeof(MelmeLix.API).GetField("m_serverUrl", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(api, "https://patrol.example/api/");
            int last = 0;
            Assert.False(api.getPatrolUpdate(id, new List<MelmeLix.PatrolRid>(), ref last));
        }

        static System.Xml.XmlNode XElementNode(XElement element)
        {
            // PatrolRid takes a System.Xml node, so the LINQ element is parsed into an XmlDocument
            // and its root returned.
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(element.ToString());
            return doc.DocumentElement;
        }

        [Fact]
        public void AMalformedEventDropsTheWholeBatchAndKeepsTheLastId()
        {
            // Without objid the whole batch, 101 to 105 included, is rejected: no "new rids" line
            // is logged and LastIdTvccRid stays 0.
            XElement broken = StandIn.Event(105, "C2", StandIn.Now);
            broken.Attribute("objid").Remove();
            StandIn.AddEvents(broken);
            Service service = Start();
            Tick(service);
            Tick(service);
            Assert.DoesNotContain(NewLog(), m => m.Contains("new rids"));
            Assert.Equal(0, Convert.ToInt32(Stored("LastIdTvccRid")));
        }

        [Fact]
        public void ACustomerIdThatLeavesTheDataFolderWritesNothing()
        {
            // Only a customer whose id climbs out of the folder remains. The log still records a
            // snapshot save for 105, yet no file starting with escape_105 appears in the system
            // temp folder or the test folder.
            StandIn.Edit(data => data.Element("customers").Elements().Remove());
            StandIn.AddCustomer("/../../escape", "Fuori");
            StandIn.AddEvents(StandIn.Event(105, "/../../escape", StandIn.Now));
            Service service = Start();
            Tick(service);
            Tick(service);
            Assert.Contains("Registered. Saved snapshot for rid=105 to", NewLog());
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "escape_105*"));
            Assert.Empty(Directory.GetFiles(m_folder, "escape_105*"));
        }

        [Fact]
        public void InstallUtilRunsTheProjectInstaller()
        {
            string exe = typeof(MelmeLix.ProjectInstaller).Assembly.Location;
            // Runs installutil under mono in the assembly's folder, passing only the file name; a
            // zero exit code and "OnCommitted" in the output show the installer ran through
            // commit.
            Process process = Process.Start(new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe " + Path.GetFileName(exe))
            { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Path.GetDirectoryName(exe) });
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            Assert.Contains("OnCommitted", output);
        }
    }
}
