/*
 * Helpers for the main form: a machine key built from WMI processor and disk ids, a Unix
 * timestamp, an administrator check, and the builder of list rows for patrol rids.
 * makeListViewItem returns the row at once. It fills in the object name and snapshot thumbnail
 * later from background tasks, which call the API and then apply their updates on the form thread
 * through Invoke.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Management;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Threading.Tasks;

namespace VelbeNor
{
    public class Utils
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern bool FlashWindow(IntPtr hwnd, bool bInvert);

        public static string makeMachineKey()
        {
            string cpuId = GetCPUSerialID();
            string hddId = GetHardDriveSerialID();

            string myKey = cpuId + hddId;

            // The key is the MD5 of the processor id followed by the disk serial, as 32 hex
            // characters cut to the first 20. If either id is empty, the key depends on the other
            // alone.
            byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(myKey));
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }

            // Only the first 20 of the 32 hex digits are kept, so the key is always 20 characters
            // long.
            return sb.ToString().Substring(0, 20).ToUpper();
        }

        public static string GetCPUSerialID() // Processor ID
        {
            string strCPUId = "";

            // Queries WMI; an empty string is returned when no processor reports a ProcessorId.
            ManagementClass managClass = new ManagementClass("Win32_Processor");
            ManagementObjectCollection managCollec = managClass.GetInstances();

            foreach (ManagementObject managObj in managCollec)
            {
                // Takes the first processor whose ProcessorId is not empty. A null ProcessorId
                // counts as empty.
                strCPUId = Convert.ToString(managObj.Properties["ProcessorId"].Value);
                if (strCPUId != "")
                {
                    break;
                }
            }
            managCollec.Dispose();
            managClass.Dispose();

            return strCPUId;
        }

        public static string GetHardDriveSerialID() // Hard Drive serial number
        {
            string hdSerial = "";
            ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia");

            if (mos != null)
            {
                foreach (ManagementObject mo in mos.Get())
                {
                    // Only the disk tagged as physical drive 0 is read and all others are ignored.
                    // A missing or empty serial leaves the result empty.
                    if (mo["tag"].ToString() == "\\\\.\\PHYSICALDRIVE0" && mo["SerialNumber"] != null)
                    {
                        hdSerial = mo["SerialNumber"].ToString();
                        if (hdSerial != "")
                        {
                            break;
                        }
                    }
                }
                mos.Dispose();
            }

            return hdSerial;
        }
        
        public static int getTimestamp()
        {
            // Whole seconds since the Unix epoch in UTC, truncated by the cast to int.
            return (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
        }

        public static System.Windows.Forms.ListViewItem makeListViewItem(API api, frmMain frm, PatrolRid rid,
            PatrolCustomer customer, string idvigilance, System.Windows.Forms.ImageList imageList)
        {
            // Column layout: 0 holds empty text, 1 the local time, 2 the link type and 3 the
            // object name. Tag holds the rid, so ListViewRidColumnSorter can compare column 1 by
            // Timet rather than by its text.
            ListViewItem listItem = new ListViewItem("");
            listItem.Tag = rid;
            listItem.SubItems.Add(rid.Timet.ToString());
            // Type 0 is shown as IP, and every other value as Radio.
            listItem.SubItems.Add(rid.Type == 0 ? "IP" : "Radio");

            if (rid.ObjectName != "")
            {
                listItem.SubItems.Add(rid.ObjectName);
            }
            else
            {
                listItem.SubItems.Add("Zona numero " + rid.ObjId.ToString());
            }

            listItem.BackColor = rid.IsNew() ? System.Drawing.Color.Yellow : System.Drawing.Color.White;
            listItem.ImageIndex = rid.ImageIndex;

            // With no cached name, a background task asks the API, and a failed lookup stores n.d.
            // The name is kept on the rid, so later rows for it skip the call. The subitem is
            // updated through Invoke because the list control belongs to the form thread.
            if (rid.ObjectName == "")
            {
                Task taskNameObj = new Task(() =>
                {
                    string name = "";

                    if (!api.getPatrolObjectName(rid.IdEquflags, rid.Type, rid.ObjId, ref name))
                    { name = "n.d."; }

                    rid.ObjectName = name;

                    frm.Invoke((MethodInvoker)(() =>
                    {
                        try
                        {
                            listItem.SubItems[3].Text = name;
                        }
                        catch (Exception)
                        {
                        }
                    }));
                });

                taskNameObj.Start();
            }

            Image snapshotImage = rid.GetSnapshotImage();

            // ImageIndex 1 marks a rid that has no thumbnail yet; a rid already given an index
            // reuses it and adds nothing to the image list. Each added image takes the next index,
            // so with 3 images present the new one gets index 3.
            if (snapshotImage != null && rid.ImageIndex == 1)
            {
                imageList.Images.Add(snapshotImage);
                rid.ImageIndex = imageList.Images.Count - 1;
                frm.Invoke((MethodInvoker)(() =>
                {
                    try
                    {
                        listItem.ImageIndex = rid.ImageIndex;
                    }
                    catch (Exception)
                    {
                    }
                }));
            }
            else if (snapshotImage == null)
            {
                // No snapshot locally, so it is fetched on a worker thread, and the image is added
                // to the list on the form thread.
                Task taskSnapshotImage = new Task(() =>
                   {
                       // When the API call reports success, GetSnapshotImage is tried again; it
                       // loads a file already on disk, or writes held snapshot bytes to disk
                       // first. Only a non-null image is added.
                       if (api.getPatrolSnapshot(idvigilance, customer, rid))
                       {
                           Image image = rid.GetSnapshotImage();
                           if (image != null)
                           {
                               frm.Invoke((MethodInvoker)(() =>
                               {
                                   imageList.Images.Add(image);
                                   rid.ImageIndex = imageList.Images.Count - 1;
                                   try
                                   {
                                       listItem.ImageIndex = rid.ImageIndex;
                                   }
                                   catch (Exception)
                                   {
                                   }
                               }));
                           }
                       }
                   });

                taskSnapshotImage.Start();
            }

            return listItem;
        }
        /// <summary>
        /// Any exception while reading the current Windows identity makes the result false instead
        /// of propagating.
        /// </summary>
        public static bool IsUserAdministrator()
        {
            //bool value to hold our return value
            bool isAdmin;
            try
            {
                //get the currently logged in user
                WindowsIdentity user = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(user);
                isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (UnauthorizedAccessException)
            {
                isAdmin = false;
            }
            catch (Exception)
            {
                isAdmin = false;
            }
            return isAdmin;
        }
    }
}
