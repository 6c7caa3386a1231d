/*
 * Holds customers, each with an ordered list of rids, and the rids themselves with optional video,
 * preview and snapshot bytes. Both types are built either from XML nodes, with URL-decoded text,
 * or in code. Items built in code start marked new, as does a customer after SetIsNew, until
 * ResetIsNew clears the mark. A rid's media arrives as Base64 through the Set methods and is
 * written under Program.AppDataPath by WriteToFileSystem or GetSnapshotImage. After writing, the
 * bytes are dropped from memory, but the Has flags stay set.
 */
using System;
using System.Xml;
using System.Web;
using System.IO;
using System.Drawing;
using System.Collections.Generic;

namespace VelbeNor
{
    public class PatrolCustomer
    {
        private string m_idcustomer;
        private string m_description;
        private bool m_enabled;
        private bool m_new;
        /// <summary>
        /// Kept in insertion order, with no duplicate check on add; GetRid and LastIdTvccRid both
        /// depend on this order.
        /// </summary>
        List<PatrolRid> m_rids;

        /// <summary>
        /// Build a new customer item from xml item
        /// </summary>
        /// <param name="node">The xml item</param>
        public PatrolCustomer(XmlNode node)
        {
            // Every attribute read here must exist: a missing one makes the indexer return null,
            // and reading .Value then throws. enabled counts as true only for exactly 1, so "2"
            // gives false and a non-number throws FormatException.
            m_idcustomer = node.Attributes["idcustomer"].Value;
            m_description = HttpUtility.UrlDecode(node.Attributes["description"].Value);
            m_enabled = int.Parse(node.Attributes["enabled"].Value) == 1;
            m_new = false;
            m_rids = new List<PatrolRid>();
        }

        public PatrolCustomer(string idcustomer, string description, bool enabled)
        {
            m_idcustomer = idcustomer;
            m_description = description;
            m_enabled = enabled;
            m_new = true;
            m_rids = new List<PatrolRid>();
        }

        public void SetIsNew()
        {
            m_new = true;
        }

        public void ResetIsNew()
        {
            m_new = false;
        }

        public bool IsNew()
        {
            return m_new;
        }

        public void AddPatrolRid(PatrolRid rid)
        {
            m_rids.Add(rid);
        }

        public PatrolRid GetRid(int idtvccrid)
        {
            // Linear search in insertion order: if ids repeat, the first rid with a matching id
            // wins, and null means there is none.
            foreach (PatrolRid rid in m_rids)
            {
                if (rid.IdTvccRid == idtvccrid)
                    return rid;
            }

            return null;
        }

        public string IdCustomer
        {
            get { return m_idcustomer; }
        }

        public string Description
        {
            get { return m_description; }
        }

        public bool Enabled
        {
            set { m_enabled = value; }
            get { return m_enabled; }
        }

        /// <summary>
        /// Gives the id of the most recently added rid, not the largest one. With rids 5, 9 and 7
        /// added in that order it gives 7, and it gives 0 when the list is empty.
        /// </summary>
        public int LastIdTvccRid
        {
            get
            {
                if (m_rids.Count == 0)
                    return 0;

                return m_rids[m_rids.Count - 1].IdTvccRid;
            }
        }

        public IEnumerator<PatrolRid> RidEnumerator
        {
            get { return m_rids.GetEnumerator(); }
        }
    }

    public class PatrolRid
    {
        private int m_idtvccrid;
        private int m_idequflags;
        private DateTime m_timet;
        private int m_progr;
        private int m_objid;
        private int m_type;
        private int m_status;
        private byte[] m_videoData;
        private byte[] m_snapshotData;
        private byte[] m_previewData;
        private string m_idcustomer;
        private string m_description;
        private string m_objectname;
        private bool m_new;
        private bool m_hasSnapshot;
        private bool m_hasPreview;
        private bool m_hasVideo;
        private int m_imageIndex;

        /// <summary>
        /// Build a new rid item from xml item
        /// </summary>
        /// <param name="node">The xml item</param>
        public PatrolRid(XmlNode node)
        {
            m_idtvccrid = int.Parse(node.Attributes["idtvccrid"].Value);
            m_idequflags = int.Parse(node.Attributes["idequflags"].Value);
            // timet is Unix seconds. The epoch DateTime has unspecified kind, which ToLocalTime
            // treats as UTC, so "86400" becomes one day after the epoch in UTC, shifted to the
            // machine's local zone. Timet, FileName and the snapshot name all use this local
            // value.
            m_timet = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            m_timet = m_timet.AddSeconds(long.Parse(node.Attributes["timet"].Value)).ToLocalTime();
            m_progr = int.Parse(node.Attributes["progr"].Value);
            m_objid = int.Parse(node.Attributes["objid"].Value);
            m_type = int.Parse(node.Attributes["type"].Value);
            m_status = int.Parse(node.Attributes["status"].Value);
            // idcustomer and description are optional here and default to empty, unlike the
            // numeric attributes above, which throw if they are missing or not integers.
            m_idcustomer = "";
            m_description = "";
            m_objectname = "";
            m_new = false;
            m_hasSnapshot = false;
            m_hasPreview = false;
            m_hasVideo = false;
            // ImageIndex starts at 1; makeListViewItem treats 1 as meaning no snapshot image has
            // been given to this rid yet.
            m_imageIndex = 1;

            if (node.Attributes["idcustomer"] != null)
                m_idcustomer = HttpUtility.UrlDecode(node.Attributes["idcustomer"].Value);

            if (node.Attributes["description"] != null)
                m_description = HttpUtility.UrlDecode(node.Attributes["description"].Value);

            m_videoData = null;
            m_snapshotData = null;
            m_previewData = null;
        }

        /// <summary>
        /// Copies the numeric fields and time of item, but takes the customer id and description
        /// from customer. Media, Has flags and object name are not copied, and the copy is marked
        /// new.
        /// </summary>
        public PatrolRid(PatrolRid item, PatrolCustomer customer)
        {
            m_idtvccrid = item.m_idtvccrid;
            m_idequflags = item.m_idequflags;
            m_timet = item.m_timet;
            m_progr = item.m_progr;
            m_objid = item.m_objid;
            m_type = item.m_type;
            m_status = item.m_status;
            m_idcustomer = customer.IdCustomer;
            m_description = customer.Description;
            m_objectname = "";
            m_new = true;
            m_hasSnapshot = false;
            m_hasPreview = false;
            m_hasVideo = false;
            m_imageIndex = 1;

            m_videoData = null;
            m_snapshotData = null;
            m_previewData = null;
        }

        /// <summary>
        /// Frees the byte arrays but leaves the Has flags set, so FileName keeps choosing the same
        /// extension afterwards.
        /// </summary>
        public void RedeemMemory()
        {
            m_videoData = null;
            m_snapshotData = null;
            m_previewData = null;
        }

        public void ResetIsNew()
        {
            m_new = false;
        }

        public bool IsNew()
        {
            return m_new;
        }

        public bool HasVideoData()
        {
            return m_hasVideo;
        }

        public void SetVideoData(string base64Data)
        {
            // Convert.FromBase64String throws FormatException on bad input before any field is
            // assigned, so a failed call leaves the previous data and flag as they were.
            m_videoData = Convert.FromBase64String(base64Data);
            m_hasVideo = true;
        }

        public bool HasSnapshotData()
        {
            return m_hasSnapshot;
        }

        public void SetSnapshotData(string base64Data)
        {
            m_snapshotData = Convert.FromBase64String(base64Data);
            m_hasSnapshot = true;
        }

        public bool HasPreviewData()
        {
            return m_hasPreview;
        }

        public void SetPreviewData(string base64Data)
        {
            m_previewData = Convert.FromBase64String(base64Data);
            m_hasPreview = true;
        }

        public string WriteToFileSystem()
        {
            // The name comes from FileName, which depends on HasVideoData, so the same rid maps to
            // different paths before and after SetVideoData.
            string fileName = Program.AppDataPath + "\\" + FileName;
            
            // An existing file is never overwritten, and the path is returned either way. When
            // neither video nor preview is held, the new file stays empty.
            if (!System.IO.File.Exists(fileName))
            {
                FileStream fs = new FileStream(fileName, FileMode.OpenOrCreate);

                if (HasVideoData())
                    fs.Write(VideoData, 0, VideoData.Length);
                else if (HasPreviewData())
                    fs.Write(PreviewData, 0, PreviewData.Length);

                fs.Flush();
                fs.Close();

                // Once written, the in-memory copies are dropped, but the Has flags remain true,
                // so FileName still points at this file.
                if (HasVideoData())
                {
                    m_videoData = null;
                    m_previewData = null;
                }
                else if (HasPreviewData())
                {
                    m_previewData = null;
                }
            }

            return fileName;
        }

        public Image GetSnapshotImage()
        {
            // The same name as the service's snapshot file, so a snapshot that it saved is shown.
            string snapshotName = m_timet.ToString("yyyyMMddHHmm") + "_" + IdCustomer + "_" + m_idtvccrid.ToString() + "_snapshot.jpg";
            string fileName = Program.AppDataPath + "\\" + snapshotName;

            try
            {
                // A file already on disk wins over held bytes. Held bytes are written out once and
                // then released, so a later call finds the file instead.
                if (System.IO.File.Exists(fileName))
                {
                    return Image.FromFile(fileName);
                }
                else if (HasSnapshotData())
                {
                    FileStream fs = new FileStream(fileName, FileMode.OpenOrCreate);
                    fs.Write(m_snapshotData, 0, m_snapshotData.Length);
                    fs.Close();
                    m_snapshotData = null;
                    return Image.FromFile(fileName);
                }
            }
            catch (Exception)
            {
                // Any failure while writing or loading, including a file that is not a valid
                // image, yields null, the same as having no snapshot at all.
                return null;
            }
            return null;
        }

        public int IdTvccRid
        {
            get { return m_idtvccrid; }
        }

        public int IdEquflags
        {
            get { return m_idequflags; }
        }

        public DateTime Timet
        {
            get { return m_timet; }
        }

        public int Progr
        {
            get { return m_progr; }
        }

        public int ObjId
        {
            get { return m_objid; }
        }

        public int Type
        {
            get { return m_type; }
        }

        public int Status
        {
            get { return m_status; }
        }

        public string IdCustomer
        {
            get { return m_idcustomer; }
        }

        public string Description
        {
            get { return m_description; }
        }

        public string ObjectName
        {
            get { return m_objectname; }
            set { m_objectname = value; }
        }

        public byte[] VideoData
        {
            get { return m_videoData; }
        }

        public byte[] SnapshotData
        {
            get { return m_snapshotData; }
        }

        public byte[] PreviewData
        {
            get { return m_previewData; }
        }

        public int ImageIndex
        {
            get { return m_imageIndex; }
            set { m_imageIndex = value; }
        }

        public String FileName
        {
            get
            {
                // Built from the local time to the minute, the customer id and the rid id. For rid
                // 42 of customer C1, the timestamp digits are followed by _C1_42.mp4 when video is
                // held, or by _C1_42_preview.mp4 otherwise.
                string fileName = m_timet.ToString("yyyyMMddHHmm") + "_" + IdCustomer + "_" + m_idtvccrid.ToString();
                if (HasVideoData())
                    return fileName + ".mp4";
                else
                    return fileName + "_preview.mp4";
            }
        }
    }
}
