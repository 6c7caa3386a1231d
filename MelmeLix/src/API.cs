/*
 * Wraps the four server calls the service makes: registering the machine, listing new events, and
 * fetching a snapshot and a video or preview for one event. Each method builds a form-encoded POST
 * to m_serverUrl plus an endpoint name and reads the whole reply as XML. It then walks from
 * DRAMEVAN to the endpoint's own element and requires that element's status attribute to be
 * non-zero. Results come back through ref parameters, the caller's list or setters on the
 * PatrolRid passed in. The idvigilance obtained from checkin is what every later call sends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace MelmeLix
{
    /// <summary>
    /// Client for the alarm server. Every call POSTs form-encoded fields and expects an XML reply
    /// under a root element named DRAMEVAN. Any exception, including a non-success HTTP status
    /// thrown by GetResponse, is reported as false.
    /// </summary>
    public class API
    {
        /// <summary>
        /// Base address. Each method appends its endpoint name (patrol_checkin, patrol_update and
        /// so on) directly, so this value must end with a slash.
        /// </summary>
        private string m_serverUrl;
        public API()
        {
            m_serverUrl = "https://alarmserver.example:27218/service/";
            // Process-wide setting. Requests send their body at once, without first sending an
            // Expect: 100-continue header and waiting for the server to answer it.
            System.Net.ServicePointManager.Expect100Continue = false;
        }

        /// <summary>
        /// Sends the machine key. When the server accepts it, returns idvigilance and name through
        /// the ref parameters. idvigilance is written before name is read, so a VIGILANCE element
        /// without a name attribute makes the call return false with idvigilance already changed.
        /// </summary>
        public bool checkin(string machinekey, ref string idvigilance, ref string name)
        {
            HttpWebResponse response = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(m_serverUrl + "patrol_checkin");
                request.ContentType = "application/x-www-form-urlencoded";
                request.Method = "POST";
                // makeMachineKey yields only hex characters, so this value needs no form escaping.
                string postData = "machinekey=" + machinekey;
                byte[] data = System.Text.Encoding.UTF8.GetBytes(postData);
                // ContentLength counts UTF-8 bytes, not characters. It must be set before
                // GetRequestStream opens the body.
                request.ContentLength = data.Length;

                Stream stream = request.GetRequestStream();
                stream.Write(data, 0, data.Length);
                // Closing the stream completes the body. GetResponse below then sends the request
                // and waits for the reply.
                stream.Close();

                response = (HttpWebResponse)request.GetResponse();
                StreamReader sr = new StreamReader(response.GetResponseStream());

                if (response.StatusCode != HttpStatusCode.OK)
                    return false;

                XmlDocument xDoc = new XmlDocument();
                // With no resolver, external entities or DTDs referenced by the reply are not
                // fetched during parsing.
                xDoc.XmlResolver = null;
                xDoc.LoadXml(sr.ReadToEnd());

                XmlNode root = xDoc.SelectSingleNode("DRAMEVAN");
                if (root==null)
                    return false;
                XmlNode nd = root.SelectSingleNode("PATROL_CHECKIN");
                if (nd==null)
                    return false;
                // A missing status attribute throws NullReferenceException and a non-numeric one
                // throws FormatException. Both end in the catch and give false, the same result as
                // status 0.
                if (int.Parse(nd.Attributes["status"].Value) == 0)
                    return false;

                XmlNode vig = nd.SelectSingleNode("VIGILANCE");
                if (vig==null)
                    return false;

                idvigilance = vig.Attributes["idvigilance"].Value;
                name = vig.Attributes["name"].Value;

                return true;
            }
            catch(Exception)
            {
                return false;
            }
            finally
            {
                // Runs on every path, including early returns and exceptions, so no response is
                // left open.
                if (response != null)
                    response.Close();
            }
        }

        /// <summary>
        /// Asks for events newer than lastIdTvccRid. Appends one PatrolRid per child of RIDS to
        /// list and raises lastIdTvccRid to the highest id seen. Example: sending 40 and receiving
        /// ids 41, 43, 42 leaves lastIdTvccRid at 43 with three new entries. An empty RIDS returns
        /// true and adds nothing.
        /// </summary>
        public bool getPatrolUpdate(string idvigilance,List<PatrolRid>list,ref int lastIdTvccRid)
        {
            HttpWebResponse response = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(m_serverUrl + "patrol_update");
                request.ContentType = "application/x-www-form-urlencoded";
                request.Method = "POST";
                string postData = "idvigilance=" + idvigilance + "&lastidtvccrid=" + lastIdTvccRid.ToString();
                byte[] data = System.Text.Encoding.UTF8.GetBytes(postData);
                request.ContentLength = data.Length;

                Stream stream = request.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();

                response = (HttpWebResponse)request.GetResponse();
                StreamReader sr = new StreamReader(response.GetResponseStream());

                if (response.StatusCode != HttpStatusCode.OK)
                    return false;

                XmlDocument xDoc = new XmlDocument();
                xDoc.XmlResolver = null;
                xDoc.LoadXml(sr.ReadToEnd());

                XmlNode root = xDoc.SelectSingleNode("DRAMEVAN");
                if (root == null)
                    return false;
                XmlNode nd = root.SelectSingleNode("PATROL_UPDATE");
                if (nd == null)
                    return false;
                if (int.Parse(nd.Attributes["status"].Value) == 0)
                    return false;

                XmlNode rids = nd.SelectSingleNode("RIDS");
                if (rids == null)
                    return false;

                // If building a PatrolRid throws partway through, earlier items stay in list and
                // lastIdTvccRid keeps its partial maximum while the method returns false.
                // checkNewRid discards both in that case.
                foreach (XmlNode n in rids.ChildNodes)
                {
                    PatrolRid p = new PatrolRid(n);
                    if (p.IdTvccRid > lastIdTvccRid)
                        lastIdTvccRid = p.IdTvccRid;

                    list.Add(p);
                }
                return true;
            }
            catch(Exception)
            {
                return false;
            }
            finally
            {
                if (response != null)
                    response.Close();
            }
        }

        /// <summary>
        /// Fetches the snapshot for one event, identified by customer and event id. A reply without
        /// SNAPSHOT_DATA still returns true and leaves rid unchanged. That is why downloadRids
        /// checks HasSnapshot afterwards instead of relying on the return value.
        /// </summary>
        public bool getPatrolSnapshot(string idvigilance, PatrolRid rid)
        {
            HttpWebResponse response = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(m_serverUrl + "patrol_snapshot");
                request.ContentType = "application/x-www-form-urlencoded";
                request.Method = "POST";
                string postData = "idvigilance=" + idvigilance + "&idcustomer=" + rid.IdCustomer.ToString() + "&idtvccrid=" + rid.IdTvccRid.ToString();
                byte[] data = System.Text.Encoding.UTF8.GetBytes(postData);
                request.ContentLength = data.Length;

                Stream stream = request.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();

                response = (HttpWebResponse)request.GetResponse();
                StreamReader sr = new StreamReader(response.GetResponseStream());

                if (response.StatusCode != HttpStatusCode.OK)
                    return false;

                XmlDocument xDoc = new XmlDocument();
                xDoc.XmlResolver = null;
                xDoc.LoadXml(sr.ReadToEnd());

                XmlNode root = xDoc.SelectSingleNode("DRAMEVAN");
                if (root == null)
                    return false;
                XmlNode nd = root.SelectSingleNode("PATROL_SNAPSHOT");
                if (nd == null)
                    return false;
                if (int.Parse(nd.Attributes["status"].Value) == 0)
                    return false;

                XmlNode snapshot = nd.SelectSingleNode("SNAPSHOT_DATA");
                if (snapshot != null)
                    rid.SetSnapshotData(snapshot.InnerText);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (response != null)
                    response.Close();
            }
        }

        /// <summary>
        /// Same request as getPatrolSnapshot, sent to patrol_video. The reply may carry VIDEO_DATA,
        /// PREVIEW_DATA, both or neither, and each one present is handed to rid on its own.
        /// </summary>
        public bool getPatrolVideo(string idvigilance, PatrolRid rid)
        {
            HttpWebResponse response = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(m_serverUrl + "patrol_video");
                request.ContentType = "application/x-www-form-urlencoded";
                request.Method = "POST";
                string postData = "idvigilance=" + idvigilance + "&idcustomer=" + rid.IdCustomer.ToString() + "&idtvccrid=" + rid.IdTvccRid.ToString();
                byte[] data = System.Text.Encoding.UTF8.GetBytes(postData);
                request.ContentLength = data.Length;

                Stream stream = request.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();

                response = (HttpWebResponse)request.GetResponse();
                StreamReader sr = new StreamReader(response.GetResponseStream());

                if (response.StatusCode != HttpStatusCode.OK)
                    return false;

                XmlDocument xDoc = new XmlDocument();
                xDoc.XmlResolver = null;
                xDoc.LoadXml(sr.ReadToEnd());

                XmlNode root = xDoc.SelectSingleNode("DRAMEVAN");
                if (root == null)
                    return false;
                XmlNode nd = root.SelectSingleNode("PATROL_VIDEO");
                if (nd == null)
                    return false;
                if (int.Parse(nd.Attributes["status"].Value) == 0)
                    return false;

                XmlNode video = nd.SelectSingleNode("VIDEO_DATA");
                if (video != null)
                    rid.SetVideoData(video.InnerText);

                XmlNode preview = nd.SelectSingleNode("PREVIEW_DATA");
                if (preview != null)
                    rid.SetPreviewData(preview.InnerText);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (response != null)
                    response.Close();
            }
        }


    }
}
