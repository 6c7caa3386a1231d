/*
 * Talks to a patrol server over HTTP: each public method POSTs a form-encoded body to one endpoint
 * under a fixed base URL and reads back an XML reply shaped as an AVS root, one child element
 * named after the operation, and a numeric status attribute on that child. Data returned by the
 * server reaches the caller through ref parameters, lists passed in, or the PatrolCustomer and
 * PatrolRid objects that are filled in. One piece of state links the calls: the highest rid id
 * seen so far, which getPatrolCustomerRids and getPatrolUpdate raise and getPatrolUpdate sends
 * back. checkin yields the idvigilance value that most other calls take as their first argument.
 * Some methods turn every failure into false, while others let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Xml;

namespace VelbeNor
{
    /// <summary>
    /// Holds the base URL and the highest rid id seen, so one instance should serve one session if
    /// the incremental update is to carry on from earlier calls.
    /// </summary>
    public class API
    {
        /// <summary>
        /// Each endpoint name is appended to this string directly, so it must end with a slash.
        /// </summary>
        private string m_serverUrl;
        /// <summary>
        /// Starts at 0. getPatrolCustomerRids and getPatrolUpdate only ever raise it, and
        /// getPatrolUpdate sends it as lastidtvccrid.
        /// </summary>
        private int m_lastIdTvccRid;

        /// <summary>
        /// The setting below is a static on ServicePointManager, so creating an API changes it for
        /// the whole process, not only for this instance.
        /// </summary>
        public API()
        {
            m_serverUrl = "https://patrol.example/api/";
            m_lastIdTvccRid = 0;

            // Disable Expect 100 (by default .NET framework wants to receive an HTTP 100 response
            // from the server to validate the post, and if not, it waits)
            ServicePointManager.Expect100Continue = false;
        }

        /// <summary>
        /// Returns true only when the reply holds a VIGILANCE element. Only then are idvigilance
        /// and name overwritten; on any false result they keep the values the caller passed in.
        /// </summary>
        public bool checkin(string machinekey, ref string idvigilance, ref string name)
        {
            // Declared outside the try so that the finally block can close the response on every
            // path, including the early returns.
            HttpWebResponse httpresponse = null;
            try
            {
                // AVS Operation
                HttpWebRequest httprequest = (HttpWebRequest)WebRequest.Create(m_serverUrl + "patrol_checkin");
                httprequest.ContentType = "application/x-www-form-urlencoded";
                httprequest.Method = "POST";

                string requesttext = "machinekey=" + machinekey;
                byte[] tempBytes = Encoding.UTF8.GetBytes(requesttext);
                httprequest.ContentLength = tempBytes.Length;
                System.IO.Stream stream = httprequest.GetRequestStream();
                stream.Write(tempBytes, 0, tempBytes.Length);
                stream.Close();

                // GetResponse throws WebException for error statuses such as 404 or 500, so those
                // failures reach the catch below and come back as false.
                httpresponse = (HttpWebResponse)httprequest.GetResponse();
                System.IO.StreamReader reader = new System.IO.StreamReader(httpresponse.GetResponseStream());

                if (httpresponse.StatusCode != HttpStatusCode.OK)
                {
                    return false;
                }

                // Parse response (expecting XML)
                XmlDocument doc = new XmlDocument();
                // With no resolver, DTD or external entity references in the reply are not fetched
                // while the XML is loaded.
                doc.XmlResolver = null;
                doc.LoadXml(reader.ReadToEnd());

                XmlNode nodeAVS = doc.SelectSingleNode("AVS");
                if (nodeAVS == null)
                {
                    return false;
                }

                XmlNode nodeData = nodeAVS.SelectSingleNode("PATROL_CHECKIN");
                if (nodeData == null)
                {
                    return false;
                }

                // A missing status attribute throws NullReferenceException and a non-numeric one
                // throws FormatException; both become false through the catch. Only the exact
                // value 0 counts as failure, so status="1" or status="-1" goes on.
                if (int.Parse(nodeData.Attributes["status"].Value) == 0)
                {
                    return false;
                }

                XmlNode nodeVigilance = nodeData.SelectSingleNode("VIGILANCE");
                if (nodeVigilance == null)
                {
                    return false;
                }

                // A missing idvigilance or name attribute throws here, which also ends as false.
                // In that case idvigilance may already be set while name is not.
                idvigilance = nodeVigilance.Attributes["idvigilance"].Value;
                name = nodeVigilance.Attributes["name"].Value;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (httpresponse != null)
                {
                    httpresponse.Close();
                }
            }
        }

        /// <summary>
        /// Appends to customers and never clears the list, so calling twice with the same list
        /// holds each customer twice. There is no try/catch here: network, XML and parse errors
        /// reach the caller as exceptions.
        /// </summary>
        public bool getPatrolInfo(string idvigilance, List<PatrolCustomer> customers)
        {
            // AVS Operation
            HttpWebRequest httprequest = (HttpWebRequest)WebRequest.Create(m_serverUrl + "patrol_info");
            httprequest.ContentType = "application/x-www-form-urlencoded";
            httprequest.Method = "POST";

            string requesttext = "idvigilance=" + idvigilance;
            byte[] tempBytes = Encoding.UTF8.GetBytes(requesttext);
            httprequest.ContentLength = tempBytes.Length;
            System.IO.Stream stream = httprequest.GetRequestStream();
            stream.Write(tempBytes, 0, tempBytes.Length);
            stream.Close();

            // Error HTTP statuses throw WebException from here and reach the caller, so the OK
            // check below only sees replies that GetResponse accepted.
            HttpWebResponse httpresponse = (HttpWebResponse)httprequest.GetResponse();
            System.IO.StreamReader reader = new System.IO.StreamReader(httpresponse.GetResponseStream());

            if (httpresponse.StatusCode != HttpStatusCode.OK)
            {
                return false;
            }

            // Parse response (expecting XML)
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(reader.ReadToEnd());
            // The response is closed once the body is read. It is closed only on this path; the
            // early return above skips this line.
            httpresponse.Close();

            XmlNode nodeAVS = doc.SelectSingleNode("AVS");
            if (nodeAVS == null)
            {
                return false;
            }

            XmlNode nodeData = nodeAVS.SelectSingleNode("PATROL_INFO");
            if (nodeData == null)
            {
                return false;
            }

            if (int.Parse(nodeData.Attributes["status"].Value) == 0)
            {
                return false;
            }

            // A reply with no CUSTOMERS element counts as success with nothing added, unlike a
            // missing RIDS in the rid calls, which returns false.
            XmlNode nodeCustomers = nodeData.SelectSingleNode("CUSTOMERS");
            if (nodeCustomers == null)
            {
                return true;
            }

            foreach (XmlNode nodeCustomer in nodeCustomers.ChildNodes)
            {
                // Only child elements named CUSTOMER are turned into PatrolCustomer objects; other
                // children are skipped.
                if (nodeCustomer.Name == "CUSTOMER")
                {
                    customers.Add(new PatrolCustomer(nodeCustomer));
                }
            }

            return true;
        }

        /// <summary>
        /// The lastIdTvccRid parameter, not the field, is what this request sends, but the field is
        /// still raised from the returned rids. That feeds the next getPatrolUpdate. Exceptions are
        /// not caught here.
        /// </summary>
        public bool getPatrolCustomerRids(string idvigilance, PatrolCustomer customer, int lastIdTvccRid)
        {
            // AVS Operation
            HttpWebRequest httprequest = (HttpWebRequest)WebRequest.Create(m_serverUrl + "patrol_customer_rids");
            httprequest.ContentType = "application/x-www-form-urlencoded";
            httprequest.Method = "POST";

            // Values are joined into the body as given, with no URL encoding.
            string requesttext = "idvigilance=" + idvigilance + "&idcustomer=" + customer.IdCustomer + "&lastidtvccrid=" + lastIdTvccRid.ToString();
            byte[] tempBytes = Encoding.UTF8.GetBytes(requesttext);
            httprequest.ContentLength = tempBytes.Length;
            System.IO.Stream stream = httprequest.GetRequestStream();
            stream.Write(tempBytes, 0, tempBytes.Length);
            stream.Close();

            HttpWebResponse httpresponse = (HttpWebResponse)httprequest.GetResponse();
            System.IO.StreamReader reader = new System.IO.StreamReader(httpresponse.GetResponseStream());

            if (httpresponse.StatusCode != HttpStatusCode.OK)
            {
                return false;
            }

            // Parse response (expecting XML)
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(reader.ReadToEnd());
            httpresponse.Close();

            XmlNode nodeAVS = doc.SelectSingleNode("AVS");
            if (nodeAVS == null)
            {
                return false;
            }

            XmlNode nodeData = nodeAVS.SelectSingleNode("PATROL_CUSTOMER_RIDS");
            if (nodeData == null)
            {
                return false;
            }

            if (int.Parse(nodeData.Attributes["status"].Value) == 0)
            {
                return false;
            }

            XmlNode nodeRids = nodeData.SelectSingleNode("RIDS");
            // A missing RIDS element is a failure here, while an empty RIDS element is a success
            // that adds nothing.
            if (nodeRids == null)
            {
                return false;
            }

            // Every child node goes to PatrolRid and then to the customer, with no name check,
            // unlike getPatrolInfo.
            foreach (XmlNode nodeRid in nodeRids.ChildNodes)
            {
                PatrolRid rid = new PatrolRid(nodeRid);

                // Keeps a running maximum. If the field is 10 and the rids come back as 12 then
                // 11, the field becomes 12 after the first and stays 12 after the second.
                if (rid.IdTvccRid > m_lastIdTvccRid)
                {
                    m_lastIdTvccRid = rid.IdTvccRid;
                }

                customer.AddPatrolRid(rid);
            }

            return true;
        }

        /// <summary>
        /// Makes no request at all if the rid already has video data. That check covers video only,
        /// so a rid with video but no preview is not fetched again.
        /// </summary>
        public bool getPatrolVideo(string idvigilance, PatrolCustomer customer, PatrolRid rid)
        {
            if (rid.HasVideoData())
            {
                return true;
            }

            // AVS Operation
            HttpWebRequest httprequest = (HttpWebRequest)WebRequest.Create(m_serverUrl + "patrol_video");
            httprequest.ContentType = "application/x-www-form-urlencoded";
            httprequest.Method = "POST";

            // The rid is named by its IdTvccRid together with the customer and vigilance ids.
            string requesttext = "idvigilance=" + idvigilance + "&idcustomer=" + customer.IdCustomer + "&idtvccrid=" + rid.IdTvccRid.ToString();
            byte[] tempBytes = Encoding.UTF8.GetBytes(requesttext);
            httprequest.ContentLength = tempBytes.Length;
            System.IO.Stream stream = httprequest.GetRequestStream();
            stream.Write(tempBytes, 0, tempBytes.Length);
            stream.Close();

            HttpWebResponse httpresponse = (HttpWebResponse)httprequest.GetResponse();
            System.IO.StreamReader reader = new System.IO.StreamReader(httpresponse.GetResponseStream());

            if (httpresponse.StatusCode != HttpStatusCode.OK)
            {
                return false;
            }

            // Parse response (expecting XML)
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(reader.ReadToEnd());
            httpresponse.Close();

            XmlNode nodeAVS = doc.SelectSingleNode("AVS");
            if (nodeAVS == null)
            {
                return false;
            }

            XmlNode nodeData = nodeAVS.SelectSingleNode("PATROL_VIDEO");
            if (nodeData == null)
            {
                return false;
            }

            if (int.Parse(nodeData.Attributes["status"].Value) == 0)
            {
                return false;
            }

            XmlNode nodeVideoData = nodeData.SelectSingleNode("VIDEO_DATA");
            // VIDEO_DATA and PREVIEW_DATA are each optional. If either is missing, that part of
            // the rid stays as it was and the method still returns true, so true does not promise
            // that data was stored.
            if (nodeVideoData != null)
            {
                // The element's InnerText goes to the rid as a string, in whatever text form the
                // server sent it.
                rid.SetVideoData(nodeVideoData.InnerText);
            }

            XmlNode nodePreviewData = nodeData.SelectSingleNode("PREVIEW_DATA");
            if (nodePreviewData != null)
            {
                rid.SetPreviewData(nodePreviewData.InnerText);
            }

            return true;
        }

        /// <summary>
        /// Works like getPatrolVideo but for a single SNAPSHOT_DATA element. It skips the request
        /// when HasSnapshotData is already true and lets exceptions reach the caller.
        /// </summary>
        public bool getPatrolSnapshot(string idvigilance, PatrolCustomer customer, PatrolRid rid)
        {
            if (rid.HasSnapshotData())
            {
                return true;
            }

            // AVS Operation
            HttpWebRequest httprequest = (HttpWebRequest)WebRequest.Create(m_serverUrl + "patrol_snapshot");
            httprequest.ContentType = "application/x-www-form-urlencoded";
            httprequest.Method = "POST";

            string requesttext = "idvigilance=" + idvigilance + "&idcustomer=" + customer.IdCustomer + "&idtvccrid=" + rid.IdTvccRid.ToString();
            byte[] tempBytes = Encoding.UTF8.GetBytes(requesttext);
            httprequest.ContentLength = tempBytes.Length;
            System.IO.Stream stream = httprequest.GetRequestStream();
            stream.Write(tempBytes, 0, tempBytes.Length);
            stream.Close();

            HttpWebResponse httpresponse = (HttpWebResponse)httprequest.GetResponse();
            System.IO.StreamReader reader = new System.IO.StreamReader(httpresponse.GetResponseStream());

            if (httpresponse.StatusCode != HttpStatusCode.OK)
            {
                return false;
            }

            // Parse response (expecting XML)
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(reader.ReadToEnd());
            httpresponse.Close();

            XmlNode nodeAVS = doc.SelectSingleNode("AVS");
            if (nodeAVS == null)
            {
                return false;
            }

            XmlNode nodeData = nodeAVS.SelectSingleNode("PATROL_SNAPSHOT");
            if (nodeData == null)
            {
                return false;
            }

            if (int.Parse(nodeData.Attributes["status"].Value) == 0)
            {
                return false;
            }

            XmlNode nodeSnapshotData = nodeData.SelectSingleNode("SNAPSHOT_DATA");
            // If SNAPSHOT_DATA is absent, the rid keeps no snapshot and true is still returned, so
            // a later call will ask the server again.
            if (nodeSnapshotData != null)
            {
                rid.SetSnapshotData(nodeSnapshotData.InnerText);
            }

            return true;
        }

        /// <summary>
        /// Appends new rids to list and raises the shared maximum id from them. Unlike
        /// getPatrolCustomerRids, it attaches the rids to no customer. Every failure, thrown or
        /// not, returns false.
        /// </summary>
        public bool getPatrolUpdate(string idvigilance, List<PatrolRid> list)
        {
            HttpWebResponse httpresponse = null;
            try
            {
                // AVS Operation
                HttpWebRequest httprequest = (HttpWebRequest)WebRequest.Create(m_serverUrl + "patrol_update");
                httprequest.ContentType = "application/x-www-form-urlencoded";
                httprequest.Method = "POST";

                // Sends the highest rid id seen by earlier rid calls on this instance, which is 0
                // if none has run yet.
                string requesttext = "idvigilance=" + idvigilance + "&lastidtvccrid=" + m_lastIdTvccRid.ToString();
                byte[] tempBytes = Encoding.UTF8.GetBytes(requesttext);
                httprequest.ContentLength = tempBytes.Length;
                System.IO.Stream stream = httprequest.GetRequestStream();
                stream.Write(tempBytes, 0, tempBytes.Length);
                stream.Close();

                httpresponse = (HttpWebResponse)httprequest.GetResponse();
                System.IO.StreamReader reader = new System.IO.StreamReader(httpresponse.GetResponseStream());

                if (httpresponse.StatusCode != HttpStatusCode.OK)
                {
                    return false;
                }

                // Parse response (expecting XML)
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(reader.ReadToEnd());

                XmlNode nodeAVS = doc.SelectSingleNode("AVS");
                if (nodeAVS == null)
                {
                    return false;
                }

                XmlNode nodeData = nodeAVS.SelectSingleNode("PATROL_UPDATE");
                if (nodeData == null)
                {
                    return false;
                }

                if (int.Parse(nodeData.Attributes["status"].Value) == 0)
                {
                    return false;
                }

                XmlNode nodeRids = nodeData.SelectSingleNode("RIDS");
                if (nodeRids == null)
                {
                    return false;
                }

                // Rids are added to list in document order. The field is raised while the loop
                // runs, so if a later child throws, the field may already have moved past rids the
                // caller never receives.
                foreach (XmlNode nodeRid in nodeRids.ChildNodes)
                {
                    PatrolRid rid = new PatrolRid(nodeRid);

                    if (rid.IdTvccRid > m_lastIdTvccRid)
                    {
                        m_lastIdTvccRid = rid.IdTvccRid;
                    }

                    list.Add(rid);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (httpresponse != null)
                {
                    httpresponse.Close();
                }
            }
        }

        /// <summary>
        /// Looks up a display name by three numeric keys. name is written only on success and
        /// otherwise keeps the caller's value.
        /// </summary>
        public bool getPatrolObjectName(int idequflags, int type, int objid, ref string name)
        {
            HttpWebResponse httpresponse = null;
            try
            {
                // AVS Operation
                HttpWebRequest httprequest = (HttpWebRequest)WebRequest.Create(m_serverUrl + "patrol_object_name");
                httprequest.ContentType = "application/x-www-form-urlencoded";
                httprequest.Method = "POST";

                string requesttext = "idequflags=" + idequflags.ToString() + "&type=" + type.ToString() + "&objid=" + objid.ToString();
                byte[] tempBytes = Encoding.UTF8.GetBytes(requesttext);
                httprequest.ContentLength = tempBytes.Length;
                System.IO.Stream stream = httprequest.GetRequestStream();
                stream.Write(tempBytes, 0, tempBytes.Length);
                stream.Close();

                httpresponse = (HttpWebResponse)httprequest.GetResponse();
                System.IO.StreamReader reader = new System.IO.StreamReader(httpresponse.GetResponseStream());

                if (httpresponse.StatusCode != HttpStatusCode.OK)
                {
                    return false;
                }

                // Parse response (expecting XML)
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(reader.ReadToEnd());

                XmlNode nodeAVS = doc.SelectSingleNode("AVS");
                if (nodeAVS == null)
                {
                    return false;
                }

                XmlNode nodeData = nodeAVS.SelectSingleNode("PATROL_OBJECT_NAME");
                if (nodeData == null)
                {
                    return false;
                }

                if (int.Parse(nodeData.Attributes["status"].Value) == 0)
                {
                    return false;
                }

                // HttpUtility.UrlDecode turns %XX escapes and '+' into characters, so
                // "Front%20Door+A" becomes "Front Door A". This needs the System.Web assembly.
                name = System.Web.HttpUtility.UrlDecode(nodeData.Attributes["name"].Value);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (httpresponse != null)
                {
                    httpresponse.Close();
                }
            }
        }

        /// <summary>
        /// Sends enabled as its integer text, for example 1 gives "enabled=1". The reply carries
        /// nothing beyond its status, so a nonzero status is the whole result.
        /// </summary>
        public bool setPatrolFilter(string idvigilance, string idcustomer, int enabled)
        {
            HttpWebResponse httpresponse = null;
            try
            {
                // AVS Operation
                HttpWebRequest httprequest = (HttpWebRequest)WebRequest.Create(m_serverUrl + "patrol_filter");
                httprequest.ContentType = "application/x-www-form-urlencoded";
                httprequest.Method = "POST";

                string requesttext = "idvigilance=" + idvigilance + "&idcustomer=" + idcustomer + "&enabled=" + enabled.ToString();
                byte[] tempBytes = Encoding.UTF8.GetBytes(requesttext);
                httprequest.ContentLength = tempBytes.Length;
                System.IO.Stream stream = httprequest.GetRequestStream();
                stream.Write(tempBytes, 0, tempBytes.Length);
                stream.Close();

                httpresponse = (HttpWebResponse)httprequest.GetResponse();
                System.IO.StreamReader reader = new System.IO.StreamReader(httpresponse.GetResponseStream());

                if (httpresponse.StatusCode != HttpStatusCode.OK)
                {
                    return false;
                }

                // Parse response (expecting XML)
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(reader.ReadToEnd());

                XmlNode nodeAVS = doc.SelectSingleNode("AVS");
                if (nodeAVS == null)
                {
                    return false;
                }

                XmlNode nodeData = nodeAVS.SelectSingleNode("PATROL_FILTER");
                if (nodeData == null)
                {
                    return false;
                }

                if (int.Parse(nodeData.Attributes["status"].Value) == 0)
                {
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (httpresponse != null)
                {
                    httpresponse.Close();
                }
            }
        }

        /// <summary>
        /// On entry, version holds the running version. On true, version and path hold the newest
        /// UPDATE entry above it, or stay unchanged if there is none; true alone does not mean an
        /// update exists.
        /// </summary>
        public bool checkUpdate(ref string version, ref string path)
        {
            HttpWebResponse httpresponse = null;
            try
            {
                // AVS Operation
                HttpWebRequest httprequest = (HttpWebRequest)WebRequest.Create(m_serverUrl + "patrol_check_update");
                httprequest.ContentType = "application/x-www-form-urlencoded";
                httprequest.Method = "POST";

                // The caller's version string is sent as is and parsed again below.
                string requesttext = "version=" + version;
                byte[] tempBytes = Encoding.UTF8.GetBytes(requesttext);
                httprequest.ContentLength = tempBytes.Length;
                System.IO.Stream stream = httprequest.GetRequestStream();
                stream.Write(tempBytes, 0, tempBytes.Length);
                stream.Close();

                httpresponse = (HttpWebResponse)httprequest.GetResponse();
                System.IO.StreamReader reader = new System.IO.StreamReader(httpresponse.GetResponseStream());

                if (httpresponse.StatusCode != HttpStatusCode.OK)
                {
                    return false;
                }

                // Parse response (expecting XML)
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(reader.ReadToEnd());

                XmlNode nodeAVS = doc.SelectSingleNode("AVS");
                if (nodeAVS == null)
                {
                    return false;
                }

                XmlNode nodeData = nodeAVS.SelectSingleNode("PATROL_CHECK_UPDATE");
                if (nodeData == null)
                {
                    return false;
                }

                if (int.Parse(nodeData.Attributes["status"].Value) == 0)
                {
                    return false;
                }

                // Version.Parse throws on text such as "1" or "abc". The catch then turns that
                // into false after the request has already been made.
                Version appversion = Version.Parse(version);

                // SelectNodes("UPDATE") matches only direct UPDATE children of
                // PATROL_CHECK_UPDATE. With none, the loop runs zero times.
                foreach(XmlNode node in nodeData.SelectNodes("UPDATE"))
                {
                    // Each entry is compared with the newest version so far, so the newest entry
                    // wins whatever the order. Running 1.0 with entries 1.2 then 1.1 ends as 1.2.
                    if (Version.Parse(node.Attributes["version"].Value) > appversion)
                    {
                        // version and path are written together, so path always belongs to the
                        // version now held in version. A missing path attribute throws after
                        // version has already changed, and the method then returns false.
                        version = node.Attributes["version"].Value;
                        path = node.Attributes["path"].Value;
                        appversion = Version.Parse(version);
                    }
                }                

                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (httpresponse != null)
                {
                    httpresponse.Close();
                }
            }
        }
    }
}
