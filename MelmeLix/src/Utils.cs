/*
 * Derives a machine identifier from hardware serial numbers read through WMI. The service sends it
 * to the server when registering.
 */
using System;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace MelmeLix
{
    public class Utils
    {
        /// <summary>
        /// Concatenates the CPU ProcessorId and the serial of PHYSICALDRIVE0, hashes them with MD5,
        /// and keeps the first 20 of the 32 hex digits, which is the first 10 of the 16 hash bytes.
        /// The same hardware readings always give the same key. If one lookup finds nothing, its
        /// part is empty and the key rests on the other part alone.
        /// </summary>
        public static  string makeMachineKey()
        {
            string cpuKey = GetCPUSerialID();
            string hdKey = GetHardDriveSerialID();
            string totalKey = cpuKey + hdKey;

            MD5 md5Hasher = MD5.Create();
            byte[] data = md5Hasher.ComputeHash(Encoding.UTF8.GetBytes(totalKey));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("X2"));
            }
            // Return the hexadecimal string.
            string ret = sBuilder.ToString();
            ret = ret.Substring(0,20);
            return ret.ToUpper();
        }

        private static string GetCPUSerialID()
        {
            string serial = "";

            ManagementClass managClass = new ManagementClass("Win32_Processor");
            ManagementObjectCollection managCollec = managClass.GetInstances();

            foreach (ManagementObject managObj in managCollec)
            {
                // Convert.ToString turns a null ProcessorId into an empty string, so the loop
                // moves on to the next processor.
                serial = Convert.ToString(managObj.Properties["ProcessorId"].Value);
                if (serial != "")
                    break;
            }
            managCollec.Dispose();
            managClass.Dispose();
            return serial;
        }

        private static string GetHardDriveSerialID()
        {
            string serial = "";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia");

            if (searcher != null)
            {
                // Only the entry tagged PHYSICALDRIVE0 with a non-null serial is used; all other
                // drives are ignored.
                foreach (ManagementObject wmi_HD in searcher.Get())
                {
                    // get the hardware serial no.
                    if (wmi_HD["tag"].ToString() == "\\\\.\\PHYSICALDRIVE0" && wmi_HD["SerialNumber"] != null)
                    {
                        serial = wmi_HD["SerialNumber"].ToString();
                        if (serial != "")
                            break;
                    }
                }
                searcher.Dispose();
            }
            return serial;
        }

    }
}
