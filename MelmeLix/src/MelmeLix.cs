/*
 * Runs as a Windows service that polls the alarm server every five seconds. Each timer tick first
 * advances a small state machine: it retries checkin until registration succeeds, and from then on
 * asks getPatrolUpdate for new events. Unless a pass is already running, the tick then downloads
 * snapshots and videos for queued events and records each saved snapshot in manifest.xml. The
 * queue m_rids is shared by the enqueue and download steps and guarded by m_mux. m_state also acts
 * as a guard, so a tick that overlaps a running server call skips that step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using System.Xml;
using Timer = System.Timers.Timer;

namespace MelmeLix
{
    public class MelmeLix : ServiceBase
    {
        /// <summary>
        /// The two in-progress states have no case in M_timer_Elapsed. While a checkin or update
        /// call is still running, an overlapping tick skips the state step instead of starting a
        /// second call.
        /// </summary>
        enum ServiceState
        {
            StateUnregistered,
            StateCheckActivation,
            StateRegistered,
            StateCheckingRid
        }

        private Timer m_timer;
        private API m_api;
        private Settings m_settings;
        private string m_machineKey;
        private string m_idVigilance;
        private string m_nameVigilance;
        private ServiceState m_state;
        /// <summary>
        /// Guards m_rids. It is held for a whole download pass, so enqueueing and OnStop wait until
        /// that pass ends.
        /// </summary>
        private Mutex m_mux;
        /// <summary>
        /// Events still missing a snapshot or a video. An entry leaves the queue only once it has
        /// both.
        /// </summary>
        private List<PatrolRid> m_rids;
        /// <summary>
        /// Set while downloadRids runs. System.Timers.Timer raises ticks on pool threads, so
        /// overlapping ticks use this flag to avoid starting a second pass.
        /// </summary>
        private bool m_downloadActive;
        private System.ComponentModel.IContainer components;
        private System.Diagnostics.EventLog eventLog1;

        public MelmeLix()
        {
            InitializeComponent();

            eventLog1 = new System.Diagnostics.EventLog();
            // The event source is registered once on the machine, and later starts reuse it.
            if (!System.Diagnostics.EventLog.SourceExists("VelbeNor"))
            {
                System.Diagnostics.EventLog.CreateEventSource(
                    "VelbeNor", "DRAMEVANVideoLog");
            }
            eventLog1.Source = "VelbeNor";
            eventLog1.Log = "DRAMEVANVideoLog";


            m_api = null;
            m_settings = null;
            m_state = ServiceState.StateUnregistered;
            m_machineKey = "";
            m_idVigilance = "";
            m_nameVigilance = "";
            m_mux = null;
            m_rids = null;
            m_downloadActive = false;
        }

        /// <summary>
        /// Resets all per-run state, so a stop and restart begins unregistered and repeats checkin.
        /// Settings is created before the first log line, so the logged RepoPath already reflects
        /// any path stored in the registry.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            m_state = ServiceState.StateUnregistered;
            m_idVigilance = "";
            m_nameVigilance = "";
            m_api = new API();
            m_settings = new Settings();
            m_mux = new Mutex();
            m_rids = new List<PatrolRid>();
            m_downloadActive = false;
            m_machineKey = Utils.makeMachineKey();
            eventLog1.WriteEntry("Started. Machine key=" + m_machineKey + " RepoPath=" + Program.AppDataPath);
            // Writes the same entry again through ServiceBase.EventLog, which goes to the
            // Application log under the service name.
            EventLog.WriteEntry("Started. Machine key=" + m_machineKey + " RepoPath=" + Program.AppDataPath, System.Diagnostics.EventLogEntryType.Information);

            m_timer = new System.Timers.Timer();
            // The interval is 5000 ms. The timer repeats by default, so M_timer_Elapsed runs every
            // five seconds until OnStop.
            m_timer.Interval = 5000;
            m_timer.Elapsed += M_timer_Elapsed;
            m_timer.Start();
        }

        protected override void OnStop()
        {
            m_timer.Stop();
            // Waiting for the mutex lets a download pass in progress finish before the queue is
            // emptied.
            m_mux.WaitOne();
            m_rids.Clear();
            m_mux.ReleaseMutex();
            eventLog1.WriteEntry("Stopped");
        }

        /// <summary>
        /// Runs on a thread-pool thread on each tick. The download step runs in every state, but
        /// before registration the queue is empty, so it does no work.
        /// </summary>
        private void M_timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            switch (m_state)
            {
                case ServiceState.StateUnregistered:
                    checkActivation();
                    break;

                case ServiceState.StateRegistered:
                    checkNewRid();
                    break;
            }

            if (!m_downloadActive)
                downloadRids();
        }

        /// <summary>
        /// On success, the ids land directly in the fields through ref and the state moves to
        /// StateRegistered. Otherwise the next tick tries again.
        /// </summary>
        private void checkActivation()
        {
            m_state = ServiceState.StateCheckActivation;
            eventLog1.WriteEntry("Unregistered. Check for activation, machineKey=" + m_machineKey);
            if (m_api.checkin(m_machineKey, ref m_idVigilance, ref m_nameVigilance))
            {
                m_state = ServiceState.StateRegistered;
                eventLog1.WriteEntry("Registered. Id Vigilance=" + m_idVigilance + " [" + m_nameVigilance + "]");
                EventLog.WriteEntry("Registered. Id Vigilance=" + m_idVigilance + " [" + m_nameVigilance + "]", System.Diagnostics.EventLogEntryType.Information);
            }
            else m_state = ServiceState.StateUnregistered;
        }

        /// <summary>
        /// Starts from the id persisted in Settings. Events are queued and the new maximum saved
        /// only when the call succeeds and returns at least one event. A failed or empty poll
        /// therefore repeats the same request on the next tick.
        /// </summary>
        private void checkNewRid()
        {
            m_state = ServiceState.StateCheckingRid;
            int lastIdTvccRid = m_settings.LastIdTvccRid;
            List<PatrolRid> Rids = new List<PatrolRid>();

            if (m_api.getPatrolUpdate(m_idVigilance,Rids,ref lastIdTvccRid) && Rids.Count>0)
            {
                eventLog1.WriteEntry("Registered. Found " + Rids.Count.ToString() + " new rids, lastIdTvccRid=" + lastIdTvccRid.ToString());
                enqueueRidForDownload(Rids);
                m_settings.LastIdTvccRid = lastIdTvccRid;
            }
            m_state = ServiceState.StateRegistered;
        }

        /// <summary>
        /// Walks the queue once per tick with the mutex held, fetching whatever each event still
        /// lacks. Finished entries are gathered in toBeRemoved and removed after the loop, because
        /// changing a List during foreach throws InvalidOperationException. The finally block
        /// releases the mutex and clears m_downloadActive even if a file write throws, so the next
        /// tick can run.
        /// </summary>
        private void downloadRids()
        {
            m_downloadActive = true;
            m_mux.WaitOne();
            try
            {
                List<PatrolRid> toBeRemoved = new List<PatrolRid>();
                foreach(PatrolRid rid in m_rids)
                {
                    if (!rid.HasSnapshot)
                    {
                        eventLog1.WriteEntry("Registered. Downloading snapshot for rid=" + rid.IdTvccRid.ToString());
                        if (m_api.getPatrolSnapshot(m_idVigilance,rid))
                        {
                            if (rid.HasSnapshot)
                            {
                                string filename = rid.WriteSnapshotToFileSystem();
                                eventLog1.WriteEntry("Registered. Saved snapshot for rid=" + rid.IdTvccRid.ToString() + " to " + filename);
                                // A manifest entry is added only when a snapshot is saved here,
                                // once per successful snapshot download.
                                addRidToXmlManifest(rid);
                            }
                        }
                        else 
                        {
                            eventLog1.WriteEntry("Registered. Error downloading snapshot for rid=" + rid.IdTvccRid.ToString());
                        }
                    }

                    // True whenever HasVideo is false, because the first clause also requires
                    // that. A rid that already has video is not fetched again, even if it has no
                    // preview.
                    if ((rid.Type == 0 && !rid.HasPreview && !rid.HasVideo)||
                        (!rid.HasVideo))
                    {
                        eventLog1.WriteEntry("Registered. Downloading video/preview for rid=" + rid.IdTvccRid.ToString());
                        if (m_api.getPatrolVideo(m_idVigilance,rid))
                        {
                            if (rid.HasPreview)
                            {
                                string fn = rid.WritePreviewToFileSystem();
                                eventLog1.WriteEntry("Registered. Saved preview for rid=" + rid.IdTvccRid.ToString() + " to " + fn);
                            }
                            if (rid.HasVideo)
                            {
                                string fn = rid.WriteVideoToFileSystem();
                                eventLog1.WriteEntry("Registered. Saved video for rid=" + rid.IdTvccRid.ToString() + " to " + fn);
                            }
                        }
                        else 
                        {
                            eventLog1.WriteEntry("Registered. Error downloading video/preview for rid=" + rid.IdTvccRid.ToString());
                        }
                    }

                    // An entry with a snapshot but no video, or a video but no snapshot, stays
                    // queued and is retried on every tick.
                    if (rid.HasSnapshot & rid.HasVideo)
                        toBeRemoved.Add(rid);
                }

                foreach (PatrolRid rid in toBeRemoved)
                    m_rids.Remove(rid);
                toBeRemoved.Clear();
            }
            finally
            {
                m_mux.ReleaseMutex();
                m_downloadActive = false;
            }
        }

        /// <summary>
        /// Adds the events under the mutex. If a download pass holds it, this call waits for that
        /// pass to end.
        /// </summary>
        private void enqueueRidForDownload(List<PatrolRid> list)
        {
            if (list.Count == 0)
                return;

            m_mux.WaitOne();
            foreach (PatrolRid rid in list)
                m_rids.Add(rid);
            m_mux.ReleaseMutex();
            eventLog1.WriteEntry("Registered. Added " + list.Count.ToString() + " new rids to download list. Items on list=" + m_rids.Count.ToString());
        }

        /// <summary>
        /// Loads manifest.xml from Program.ManifestDataPath, or starts a new document with a rids
        /// root. Appends one rid element with id, timet, customer and description attributes, then
        /// rewrites the whole file. An existing file must have rids as its root element.
        /// </summary>
        private void addRidToXmlManifest(PatrolRid rid)
        {
            string manifestFile = Program.ManifestDataPath + "\\manifest.xml";
            XmlDocument xmlDoc = new XmlDocument();
            XmlNode ridsNode;

            if (File.Exists(manifestFile))
            {
                xmlDoc.LoadXml(File.ReadAllText(manifestFile));
                ridsNode = xmlDoc.SelectSingleNode("rids");
            }
            else
            {
                ridsNode = xmlDoc.CreateElement("rids");
                xmlDoc.AppendChild(ridsNode);
            }

            XmlNode ridNode = xmlDoc.CreateElement("rid");
            if (ridNode!=null)
            {
                XmlAttribute attr;

                attr = xmlDoc.CreateAttribute("id");
                attr.Value = rid.IdTvccRid.ToString();
                ridNode.Attributes.Append(attr);

                attr = xmlDoc.CreateAttribute("timet");
                attr.Value = rid.Timet.ToString();
                ridNode.Attributes.Append(attr);

                attr = xmlDoc.CreateAttribute("customer");
                attr.Value = rid.IdCustomer;
                ridNode.Attributes.Append(attr);

                attr = xmlDoc.CreateAttribute("description");
                attr.Value = rid.Description;
                ridNode.Attributes.Append(attr);

                ridsNode.AppendChild(ridNode);
            }
            xmlDoc.Save(manifestFile);
            
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the name the service runs under; ProjectInstaller registers the same name.
        /// </summary>
        private void InitializeComponent()
        {
            eventLog1 = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(eventLog1)).BeginInit();
            ServiceName = "MelmeLix";
            ((System.ComponentModel.ISupportInitialize)(eventLog1)).EndInit();
        }
    }
}
