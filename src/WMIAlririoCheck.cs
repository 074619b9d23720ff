/*
 * Probes the machine once and records what it finds as values under HKLM PowerMgrReg. Main makes
 * sure the key exists, and then each check opens it for writing, derives its values from the
 * registry or WMI, writes them and closes it. The checks share no state in memory, only that key.
 * CreatePowerMgrKey must run first, because every later step does nothing when the key cannot be
 * opened. Each check swallows all exceptions, so a failure leaves that check's values unwritten or
 * partly written, and the next check still runs.
 */
using System;
using System.IO;
using System.Management;
using Microsoft.Win32;
using System.Globalization;

namespace WMIAlririoCheck
{
    class WMIAlririoCheck
    {
        /// <summary>
        /// Path relative to HKEY_LOCAL_MACHINE; every value this program writes goes here.
        /// </summary>
        private static readonly string PowerMgrReg = @"Software\OEM\Power Management";
        /// <summary>
        /// Read only by CheckAuditMode, for its ImageState value.
        /// </summary>
        private static readonly string ImageStateReg = @"Software\Microsoft\Windows\CurrentVersion\Setup\State";
        private static readonly string wmiCSPQuery = "Win32_ComputerSystemProduct";
        /// <summary>
        /// Win32_ComputerSystem feeds both the Manufacturer check and the Model check;
        /// Win32_ComputerSystemProduct is queried only as the last Vendor fallback.
        /// </summary>
        private static readonly string wmiCSQuery = "Win32_ComputerSystem";

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern IntPtr FindWindow(String lpClassName, String lpWindowName);

        [STAThread]
        static void Main(string[] args)
        {
            // This call has no try/catch, so if the key can be neither opened nor created, the
            // exception ends Main before any check runs.
            CreatePowerMgrKey();
            CheckMachineType();
            CheckAuditMode();
            CheckBatteryButton();
            CheckModelName();
            // Runs whatever the earlier checks did, since they catch their own exceptions.
            Finish();
        }

        static void CreatePowerMgrKey()
        {
            // Opens the key for writing first and creates it only when missing, so existing values
            // are kept.
            RegistryKey tmpKey = Registry.LocalMachine.OpenSubKey(PowerMgrReg, true);
            if (tmpKey == null)
            {
                tmpKey = Registry.LocalMachine.CreateSubKey(PowerMgrReg);
            }
            tmpKey.Close();
        }

        static void CheckMachineType()
        {
            // Sets "Alririo" from up to three sources, in priority order: the Metadata Brand, then
            // the WMI Manufacturer, then the WMI Vendor. The local flag Alririo stays true while
            // no source has decided, and each later stage runs only while it is still true. If
            // nothing decides, the value ends as 0.
            try
            {
                // OEM oriented check
                RegistryKey tmpKey = Registry.LocalMachine.OpenSubKey(PowerMgrReg, true);
                if (tmpKey != null)
                {
                    bool Alririo = true;
                    string manufacturer = "";
                    string tmp = "";
                    // Read-only; when this key is missing, this stage writes nothing and the WMI
                    // stages decide.
                    RegistryKey meta = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OEM\Metadata", false);
                    if (meta != null)
                    {
                        object o = meta.GetValue("Brand");
                        if (o != null)
                        {
                            // Any non-null Brand value ends the search and leads to "Alririo" = 1,
                            // even when none of the substrings below match. In that case the two
                            // name values are left as they were.
                            Alririo = false;
                            // Lower-casing with the invariant culture makes every match
                            // case-insensitive. Branch order breaks ties: a Brand containing both
                            // "gateway" and "alririo" is named Alririo, because that test comes
                            // first.
                            tmp = o.ToString().ToLower(CultureInfo.InvariantCulture);
                            if (tmp.IndexOf("alririo") >= 0)
                            {
                                tmpKey.SetValue("Manufacturer_Name", "Alririo");
                                tmpKey.SetValue("Product_Name", "Alririo ePower Management");
                            }
                            else if (tmp.IndexOf("gateway") >= 0)
                            {
                                tmpKey.SetValue("Manufacturer_Name", "Gateway");
                                tmpKey.SetValue("Product_Name", "Gateway Power Management");
                            }
                            else if (tmp.IndexOf("emachines") >= 0)
                            {
                                tmpKey.SetValue("Manufacturer_Name", "eMachines");
                                tmpKey.SetValue("Product_Name", "eMachines Power Management");
                            }
                            else if (tmp.IndexOf("packard") >= 0)
                            {
                                tmpKey.SetValue("Manufacturer_Name", "Packard Bell");
                                tmpKey.SetValue("Product_Name", "Packard Bell Power Management");
                            }
                            else if (tmp.IndexOf("founder") >= 0)
                            {
                                tmpKey.SetValue("Manufacturer_Name", "Founder");
                                tmpKey.SetValue("Product_Name", "Founder ePower Management");
                            }
                        }
                        meta.Close();
                        // A Metadata key without a Brand value writes 0 here. The flag is still
                        // true, so the WMI stages can overwrite that 0.
                        if (Alririo)
                        {
                            tmpKey.SetValue("Alririo", 0x00);
                        }
                        else
                        {
                            tmpKey.SetValue("Alririo", 0x01);
                        }
                    }

                    if (Alririo)
                    {
                        // Reached only when Metadata did not decide, that is, when the key or its
                        // Brand value is missing.
                        WqlObjectQuery wmiCSQ = new WqlObjectQuery("Select * from " + wmiCSQuery);
                        ManagementObjectSearcher mosCS = new ManagementObjectSearcher(wmiCSQ);
                        if (mosCS != null)
                        {
                            // The loop does not stop on a match, so every returned instance with a
                            // Manufacturer rewrites the values in turn.
                            foreach (ManagementObject wmi in mosCS.Get())
                            {
                                if (wmi["Manufacturer"] != null)
                                {
                                    manufacturer = wmi["Manufacturer"].ToString().ToLower(CultureInfo.InvariantCulture);
                                    // "pacbel" passes this test but matches no naming branch
                                    // below. Such a machine gets "Alririo" = 1 without
                                    // Manufacturer_Name or Product_Name.
                                    if (manufacturer.IndexOf("alririo") >= 0 || manufacturer.IndexOf("gateway") >= 0 || manufacturer.IndexOf("pacbel") >= 0 || manufacturer.IndexOf("packard") >= 0 || manufacturer.IndexOf("emachines") >= 0 || manufacturer.IndexOf("founder") >= 0)
                                    {
                                        // Clearing the flag skips the Vendor stage. Only a match
                                        // does this.
                                        tmpKey.SetValue("Alririo", 0x01);
                                        Alririo = false;
                                        // Gives the same lower-cased text as manufacturer; the
                                        // branch order below follows the Brand branches above.
                                        tmp = wmi["Manufacturer"].ToString().ToLower(CultureInfo.InvariantCulture);
                                        if (tmp.IndexOf("alririo") >= 0)
                                        {
                                            tmpKey.SetValue("Manufacturer_Name", "Alririo");
                                            tmpKey.SetValue("Product_Name", "Alririo ePower Management");
                                        }
                                        else if (tmp.IndexOf("gateway") >= 0)
                                        {
                                            tmpKey.SetValue("Manufacturer_Name", "Gateway");
                                            tmpKey.SetValue("Product_Name", "Gateway Power Management");
                                        }
                                        else if (tmp.IndexOf("emachines") >= 0)
                                        {
                                            tmpKey.SetValue("Manufacturer_Name", "eMachines");
                                            tmpKey.SetValue("Product_Name", "eMachines Power Management");
                                        }
                                        else if (tmp.IndexOf("packard") >= 0)
                                        {
                                            tmpKey.SetValue("Manufacturer_Name", "Packard Bell");
                                            tmpKey.SetValue("Product_Name", "Packard Bell Power Management");
                                        }
                                        else if (tmp.IndexOf("founder") >= 0)
                                        {
                                            tmpKey.SetValue("Manufacturer_Name", "Founder");
                                            tmpKey.SetValue("Product_Name", "Founder ePower Management");
                                        }
                                    }
                                    else
                                    {
                                        // No match writes 0 but leaves the flag true, so the
                                        // Vendor stage can still set 1.
                                        tmpKey.SetValue("Alririo", 0x00);
                                    }
                                }
                            }
                            mosCS.Dispose();
                        }
                    }

                    if (Alririo)
                    {
                        // Third source, used when no Manufacturer matched or none was present.
                        WqlObjectQuery wmiCSPQ = new WqlObjectQuery("Select * from " + wmiCSPQuery);
                        ManagementObjectSearcher mosCSP = new ManagementObjectSearcher(wmiCSPQ);
                        if (mosCSP != null)
                        {
                            foreach (ManagementObject wmi in mosCSP.Get())
                            {
                                // Checking the flag here means only the first instance with a
                                // non-null Vendor decides. A match here sets only "Alririo" = 1
                                // and never writes Manufacturer_Name or Product_Name; for example,
                                // a Vendor of "Packard Bell BV" contains "packard" and gets 1 with
                                // no names.
                                if (Alririo && wmi["Vendor"] != null)
                                {
                                    manufacturer = wmi["Vendor"].ToString().ToLower(CultureInfo.InvariantCulture);
                                    if (manufacturer.IndexOf("alririo") >= 0 || manufacturer.IndexOf("gateway") >= 0 || manufacturer.IndexOf("pacbel") >= 0 || manufacturer.IndexOf("packard") >= 0 || manufacturer.IndexOf("emachines") >= 0 || manufacturer.IndexOf("founder") >= 0)
                                    {
                                        tmpKey.SetValue("Alririo", 0x01);
                                    }
                                    else
                                    {
                                        tmpKey.SetValue("Alririo", 0x00);
                                    }
                                    Alririo = false;
                                }
                            }
                            mosCSP.Dispose();
                        }
                    }

                    // Reached when no source decided, such as no Metadata key, no Manufacturer and
                    // no Vendor, so 0 becomes the default.
                    if (Alririo)
                    {
                        tmpKey.SetValue("Alririo", 0x00);
                    }
                    tmpKey.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stores the lower-cased WMI Model string as "Model Name" and sets "Tablet" from a
        /// substring test on it.
        /// </summary>
        static void CheckModelName()
        {
            try
            {
                RegistryKey tmpKey = Registry.LocalMachine.OpenSubKey(PowerMgrReg, true);
                // Without the key, nothing is written and no WMI query is made.
                if (tmpKey == null)
                {
                    return;
                }

                WqlObjectQuery wmiCSQ = new WqlObjectQuery("Select * from " + wmiCSQuery);
                ManagementObjectSearcher mosCS = new ManagementObjectSearcher(wmiCSQ);
                if (mosCS != null)
                {
                    foreach (ManagementObject wmi in mosCS.Get())
                    {
                        if (wmi["Model"] != null)
                        {
                            string modelName = wmi["Model"].ToString().ToLower(CultureInfo.InvariantCulture);
                            // This is a substring test, so a model string that has more characters
                            // around this text still sets Tablet to 1.
                            if (modelName.IndexOf("iconia tab w50") >= 0)
                            {
                                tmpKey.SetValue("Tablet", 0x01);
                            }
                            else
                            {
                                tmpKey.SetValue("Tablet", 0x00);
                            }

                            // The stored name is the lower-cased form, not the string as WMI
                            // returned it.
                            tmpKey.SetValue("Model Name", modelName);
                        }
                    }
                    mosCS.Dispose();
                }
                tmpKey.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reports through "BatteryButtonSupported" whether the embedded-controller WMI device
        /// reports battery-button support.
        /// </summary>
        static void CheckBatteryButton()
        {
            try
            {
                RegistryKey tmpKey = Registry.LocalMachine.OpenSubKey(PowerMgrReg, true);
                if (tmpKey != null)
                {
                    // Writes 1 first as the default. It stays 1 when no device path matches, and
                    // also when the ECDeviceControl class or its method throws, because the catch
                    // skips the writes below.
                    tmpKey.SetValue("BatteryButtonSupported", 1);
                    // Enumerates instances of ECDeviceControl in the local root\wmi namespace.
                    ManagementClass rootWMI = new ManagementClass(@"\\.\ROOT\wmi", "ECDeviceControl", new ObjectGetOptions());
                    ManagementObjectCollection instances = rootWMI.GetInstances();
                    foreach (ManagementObject device in instances)
                    {
                        // In C# source the literal ends in a quote, acpi\\pnp0c14\\apge_0 and a
                        // quote, as WMI object paths double backslashes inside key values. The
                        // path is lower-cased first, so case does not matter.
                        if (device.Path.ToString().ToLower(CultureInfo.InvariantCulture).EndsWith("\"acpi\\\\pnp0c14\\\\apge_0\""))
                        {
                            ManagementBaseObject ret_Object = device.InvokeMethod("GetBatteryButtonStatus", null, null);
                            // Only the high 16 bits of uStatus count. For example, 0x00010000 >>
                            // 16 = 1 gives 0 (not supported), while 0x00000005 >> 16 = 0 gives 1.
                            // Any value other than 1 in those bits counts as supported.
                            if ((Convert.ToUInt32(ret_Object.Properties["uStatus"].Value) >> 16) != 0x01)
                            {
                                tmpKey.SetValue("BatteryButtonSupported", 1);
                            }
                            else
                            {
                                tmpKey.SetValue("BatteryButtonSupported", 0);
                            }
                            // Only the first matching device is queried.
                            break;
                        }
                    }
                    tmpKey.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets "CurrentSysMode" to 1 only when the Windows setup ImageState is exactly
        /// "IMAGE_STATE_COMPLETE", compared ordinally and case-sensitively. Any other state, or a
        /// missing State key, gives 0.
        /// </summary>
        static void CheckAuditMode()
        {
            try
            {
                RegistryKey tmpKey = Registry.LocalMachine.OpenSubKey(PowerMgrReg, true);
                // Opened before tmpKey is checked, and read-only, since this key is only read.
                RegistryKey imagestate = Registry.LocalMachine.OpenSubKey(ImageStateReg, false);
                if (tmpKey != null)
                {
                    if (imagestate != null)
                    {
                        // If the State key exists but has no ImageState value, GetValue returns
                        // null and ToString throws. The catch then leaves CurrentSysMode
                        // unwritten.
                        if (imagestate.GetValue("ImageState").ToString().Equals("IMAGE_STATE_COMPLETE"))
                        {
                            tmpKey.SetValue("CurrentSysMode", 0x01);
                        }
                        else
                        {
                            tmpKey.SetValue("CurrentSysMode", 0x00);
                        }
                        imagestate.Close();
                    }
                    else
                    {
                        tmpKey.SetValue("CurrentSysMode", 0x00);
                    }
                    tmpKey.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Marks completion with the value "AlririoCheckDone" = 1, written only if the key can be
        /// opened.
        /// </summary>
        static void Finish()
        {
            // The flag records only that execution reached this point; any earlier check may have
            // failed silently and left its values unwritten.
            try
            {
                RegistryKey tmpKey = Registry.LocalMachine.OpenSubKey(PowerMgrReg, true);
                if (tmpKey == null)
                {
                    return;
                }
                tmpKey.SetValue("AlririoCheckDone", 1);
                tmpKey.Close();
            }
            catch
            {
            }
        }
    }
}
