/*
 * Holds one event parsed from the attributes of an XML node, plus its snapshot, preview and video
 * as byte arrays decoded from base64 by the Set methods. The service's download pass checks the
 * Has flags, fetches what is missing, then calls the matching Write method, which builds a file
 * name from local time, customer and id and checks the path with IsInsideRepository. Each Write
 * skips a file that already exists and returns the path, or an empty string when nothing can be
 * written.
 */
using System;
using System.Web;
using System.Xml;

namespace MelmeLix
{
    /// <summary>
    /// One video-verification event parsed from a RIDS child. Media buffers stay null until
    /// downloaded, and the Has flags test only for null.
    /// </summary>
    public class PatrolRid
    {
        /// <summary>
        /// Identifies the rid in log lines, the manifest and every file name; it is set once here
        /// and never changed.
        /// </summary>
        private int m_idtvccrid;
        private int m_idequflags;
        /// <summary>
        /// Local time, used to the minute in file names, so two rids in the same minute differ only
        /// by customer and id.
        /// </summary>
        private DateTime m_timet;
        private int m_progr;
        private int m_objid;
        /// <summary>
        /// The download pass reads this through Type and compares it with 0.
        /// </summary>
        private int m_type;
        private int m_status;
        private byte[] m_videoData;
        private byte[] m_snapshotData;
        private byte[] m_previewData;
        private string m_idcustomer;
        private string m_description;
        private string m_objectname;

        public PatrolRid(XmlNode node)
        {
            // The id, flags, time, progr, objid, type and status attributes are required. A
            // missing or non-numeric one throws.
            m_idtvccrid = int.Parse(node.Attributes["idtvccrid"].Value);
            m_idequflags = int.Parse(node.Attributes["idequflags"].Value);

            // timet is in Unix seconds, converted to local time. For example, 3600 is 01:00 UTC.
            m_timet = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            // The epoch value has Kind Unspecified, which ToLocalTime treats as UTC. A seconds
            // value too large for DateTime makes AddSeconds throw, like a bad numeric attribute.
            m_timet = m_timet.AddSeconds(long.Parse(node.Attributes["timet"].Value)).ToLocalTime();

            m_progr = int.Parse(node.Attributes["progr"].Value);
            m_objid = int.Parse(node.Attributes["objid"].Value);
            m_type = int.Parse(node.Attributes["type"].Value);
            m_status = int.Parse(node.Attributes["status"].Value);
            
            m_idcustomer = "";
            m_description = "";
            m_objectname = "";
            // Customer and description are URL-decoded and default to an empty string when absent.
            if (node.Attributes["idcustomer"] != null)
                m_idcustomer = HttpUtility.UrlDecode(node.Attributes["idcustomer"].Value);  
            if (node.Attributes["description"] != null)
                m_description = HttpUtility.UrlDecode(node.Attributes["description"].Value);

            // Null buffers make every Has flag false, so the first download pass requests snapshot
            // and video.
            m_videoData = null;
            m_snapshotData = null;
            m_previewData = null;
        }

        

        public int IdTvccRid
        {
            get
            {
                return m_idtvccrid;
            }
        }
        public string IdCustomer
        {
            get
            {
                return m_idcustomer;
            }
        }

        public string Description
        {
            get
            {
                return m_description;
            }
        }

        public DateTime Timet
        {
            get
            {
                return m_timet;
            }
        }

        public int Type
        {
            get
            {
                return m_type;
            }
        }

        public bool HasSnapshot
        {
            get
            {
                if (m_snapshotData != null)
                    return true;
                return false;
            }
        }

        public bool HasPreview
        {
            get
            {
                if (m_previewData != null)
                    return true;
                return false;
            }
        }

        public bool HasVideo
        {
            get
            {
                if (m_videoData != null)
                    return true;
                return false;
            }
        }

        public string SnapshotFileName
        {
            get
            {
                // The name is the time, customer and id. For example:
                // 202001011230_C1_42_snapshot.jpg.
                return m_timet.ToString("yyyyMMddHHmm") + "_" + IdCustomer + "_" + m_idtvccrid.ToString() + "_snapshot.jpg";
            }
        }

        public void SetSnapshotData(string base64Data)
        {
            // Invalid base64 throws and leaves the old buffer. An empty string gives an empty
            // array, so HasSnapshot turns true while WriteSnapshotToFileSystem returns an empty
            // string.
            m_snapshotData = Convert.FromBase64String(base64Data);
        }

        /// <summary>
        /// Returns an empty string when there is no data or the path is rejected. An existing file
        /// is never overwritten.
        /// </summary>
        public string WriteSnapshotToFileSystem()
        {
            if (m_snapshotData == null || m_snapshotData.Length == 0)
                return "";

            string filename = Program.AppDataPath + "\\" + SnapshotFileName;
            if (!IsInsideRepository(filename))
                return "";
            if (!System.IO.File.Exists(filename))
            {
                // The file is written only when absent, so a rid fetched again keeps the first
                // file's bytes.
                using (System.IO.FileStream f = new System.IO.FileStream(filename, System.IO.FileMode.OpenOrCreate))
                {
                    f.Write(m_snapshotData, 0, m_snapshotData.Length);
                    f.Flush();
                }
            }

            // The path is returned whether or not bytes were written here, so the caller logs a
            // save in both cases.
            return filename;
        }

        public string PreviewFileName
        {
            get
            {
                // Same pattern as the snapshot name with a different suffix, so one rid's files
                // sort together.
                return m_timet.ToString("yyyyMMddHHmm") + "_" + IdCustomer + "_" + m_idtvccrid.ToString() + "_preview.mp4";
            }
        }

        public void SetPreviewData(string base64Data)
        {
            m_previewData = Convert.FromBase64String(base64Data);
        }

        public string WritePreviewToFileSystem()
        {
            if (m_previewData == null || m_previewData.Length == 0)
                return "";

            string filename = Program.AppDataPath + "\\" + PreviewFileName;
            if (!IsInsideRepository(filename))
                return "";
            if (!System.IO.File.Exists(filename))
            {
                using (System.IO.FileStream f = new System.IO.FileStream(filename, System.IO.FileMode.OpenOrCreate))
                {
                    f.Write(m_previewData, 0, m_previewData.Length);
                    f.Flush();
                }
            }

            return filename;
        }

        /// <summary>
        /// Accepts only a file directly inside the repository folder. A customer id containing a
        /// backslash or dot segments that resolve elsewhere is rejected. Any path error counts as
        /// outside.
        /// </summary>
        private static bool IsInsideRepository(string filename)
        {
            try
            {
                // The added backslash stops a sibling folder from matching. With AppDataPath
                // C:\Repo, baseDir is C:\Repo\. A name under C:\Repo2 fails StartsWith.
                // C:\Repo\..\x_snapshot.jpg resolves to C:\x_snapshot.jpg and fails too. A
                // customer of a\b puts a backslash after baseDir, so IndexOf finds it and the path
                // is rejected.
                string baseDir = System.IO.Path.GetFullPath(Program.AppDataPath + "\\");
                string fullPath = System.IO.Path.GetFullPath(filename);
                // The length test rejects a path equal to the folder itself.
                return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)
                    && fullPath.Length > baseDir.Length
                    && fullPath.IndexOf('\\', baseDir.Length) < 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public string VideoFileName
        {
            get
            {
                return m_timet.ToString("yyyyMMddHHmm") + "_" + IdCustomer + "_" + m_idtvccrid.ToString() + "_video.mp4";
            }
        }

        public void SetVideoData(string base64Data)
        {
            // Once this is set, HasVideo is true, and with a snapshot present the service drops
            // the rid from its pending list.
            m_videoData = Convert.FromBase64String(base64Data);
        }

        public string WriteVideoToFileSystem()
        {
            // Same guards and skip-if-present rule as the snapshot and preview writers.
            if (m_videoData == null || m_videoData.Length == 0)
                return "";

            string filename = Program.AppDataPath + "\\" + VideoFileName;
            if (!IsInsideRepository(filename))
                return "";
            if (!System.IO.File.Exists(filename))
            {
                using (System.IO.FileStream f = new System.IO.FileStream(filename, System.IO.FileMode.OpenOrCreate))
                {
                    f.Write(m_videoData, 0, m_videoData.Length);
                    f.Flush();
                }
            }

            return filename;
        }
    }
}
