/*
 * Decides whether this machine may run the service and records the outcome in the shared
 * ConfigManager's LICENSED flag. ValidateLicense decrypts the one-line key file and checks the OS
 * caption, processor IDs and host/address stored in it against the current machine. It then
 * compares a SHA-256 hash of the key's fields with the configured LICENSE value and finally checks
 * the support date.
 */
using System;
using System.Text;
using System.Management;
using System.Linq;
using System.Security.Cryptography;
using System.Net;
using System.Globalization;


namespace SyncDB.licensing
{
    public class Licensing
    {
        private core.ConfigManager cm;

        public Licensing(ref core.ConfigManager cm) {
            this.cm = cm;
        }

        public void ValidateLicense() {
            cm.logger.log("DEBUG", "start ValidateLicense", 0);
            string keyPath = cm.INSTALLATION_PATH + "\\DBSYNC.key";
            //Decrypt License Info
            string decryptedText = StringCipher.Decrypt(cm.OpenFileOneLine(keyPath), "LICENSE_PASSPHRASE_PLACEHOLDER");
            // The plaintext must hold at least eleven newline-separated lines of the form
            // name=value; fewer makes the indexing below throw.
            string[] listKeyInfo = decryptedText.Split('\n');
            string licensedTypeLic = listKeyInfo[0];
            string productNameLic = listKeyInfo[1];
            string osLic = listKeyInfo[2];
            string dateLic = listKeyInfo[3];
            string supportLic = listKeyInfo[4];
            string clientLic = listKeyInfo[5];
            string enterpriseLic = listKeyInfo[6];
            string numberLic = listKeyInfo[7];
            string OSLic = listKeyInfo[8];
            string CPULic = listKeyInfo[9];
            string IPLic = listKeyInfo[10];
            
            // Validate Information Machine
            string myLicenseInformation = IPLic+"\n"+dateLic+"\n"+enterpriseLic+"\n"+CPULic+"\n"+productNameLic+"\n"+supportLic+"\n"+clientLic+"\n"+licensedTypeLic+"\n"+  numberLic  +"\n"+OSLic+"\n"+  osLic;
            string currentOS = GetOS();
            string currentCPU = GetCPU();
            string currentIP = GetIP();
            
			// Each check takes the text after the first '=' (up to any second '='), trimmed, and
			// requires it to equal exactly what GetOS, GetCPU and GetIP return.
			if (OSLic.Split('=')[1].Trim() == currentOS && CPULic.Split('=')[1].Trim() == currentCPU && IPLic.Split('=')[1].Trim() == currentIP)
            {
                // The hash covers the eleven lines joined by '\n' in the fixed order built above,
                // so changing that order changes every hash; LICENSE must hold the same lowercase
                // hex form, because this comparison is case-sensitive.
                if (GetSHA256(myLicenseInformation) == cm.LICENSE)
                {
                    DateTime localDate = DateTime.Today;
                    String licDate = supportLic.Split('=')[1].Trim();
                    // A support date equal to today still passes; the date must be exactly
                    // dd/MM/yyyy, or ParseExact throws.
                    if (DateTime.ParseExact(licDate, "dd/MM/yyyy", CultureInfo.InvariantCulture) >= localDate)
                    {
                        cm.LICENSED = true;
                    }
                    else
                    {
                        cm.LICENSED = false;
                        cm.logger.log("ERROR", "The license expired on " + licDate + ".Please get a new license at https://licensing.vendor.example", 0);
                    }
                }
                else
                {
                    cm.LICENSED = false;
                    cm.logger.log("ERROR", "Your ONLINE_KEY is not valid. Please get a valid ONLINE_KEY at https://licensing.vendor.example", 0);
                }
            }
			else
			{
				// This branch leaves cm.LICENSED unchanged, and it is false on a freshly built
				// ConfigManager.
				cm.logger.log("ERROR", "This machine is not licensed", 0);
			}
        }

        /// <summary>
        /// Encodes the text as ASCII, so any character outside ASCII becomes '?' before hashing;
        /// the result is 64 lowercase hex digits.
        /// </summary>
        public string GetSHA256(String str)
        {
            SHA256 sha256 = SHA256.Create();
            ASCIIEncoding encoding = new ASCIIEncoding();
            byte[] stream = null;
            StringBuilder sb = new StringBuilder();
            stream = sha256.ComputeHash(encoding.GetBytes(str));
            for (int i = 0; i < stream.Length; i++) sb.AppendFormat("{0:x2}", stream[i]);
            return sb.ToString();
        }
        public String GetOS()
        {
            var name = (from x in new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem").Get().Cast<ManagementObject>()
                        select x.GetPropertyValue("Caption")).FirstOrDefault();
            if (name != null) return name.ToString();
            else
            {
                return "Unknown";
            }
        }

        public String GetIP()
        {

            String strHostName = System.Net.Dns.GetHostName();
            // Returns "hostname->address", using the first address DNS lists for the host.
            String strIPAddress = System.Net.Dns.GetHostByName(strHostName).AddressList[0].ToString();
            return strHostName+"->"+ strIPAddress;
        }

        public String GetCPU()
        {
            string CPUInfo = "";
            ManagementObjectSearcher mbs = new ManagementObjectSearcher("Select ProcessorID From Win32_processor");
            ManagementObjectCollection mbsList = mbs.Get();


            foreach (ManagementObject mo in mbsList)
            {
                // Every processor ID is followed by a comma, so one CPU gives "ID," and two give
                // "ID1,ID2,"; the key file must store the same form.
                CPUInfo = CPUInfo + mo["ProcessorID"].ToString() + ",";
            }
            return CPUInfo;
        }
    }
}
