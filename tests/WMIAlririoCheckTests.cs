/*
 * Runs the WMIAlririoCheck program's entry point in-process against a fresh XML WMI repository and
 * a Mono registry kept in a temp folder, then reads back what it wrote under
 * HKLM\Software\OEM\Power Management. Each test seeds any registry values first, then calls Run,
 * which writes the repository file, points WMI_REPOSITORY at it, invokes the program and opens the
 * output key. The registry folder is chosen once per test run, and the instance constructor wipes
 * the OEM and Setup trees so values from one test do not reach the next.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

// Every test shares one registry and the WMI_REPOSITORY variable, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WMIAlririoCheck.Tests
{
    public class WMIAlririoCheckTests
    {
        /// <summary>
        /// Runs once before any test, so the whole run shares one empty registry folder whose Guid
        /// keeps it apart from other runs.
        /// </summary>
        static WMIAlririoCheckTests()
        {
            // Mono keeps HKLM under this folder; it is read at the first registry use.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "WMIAlririoCheck.Tests." + Guid.NewGuid()));
        }

        public WMIAlririoCheckTests()
        {
            // xUnit builds a new instance for each test, so this clears keys seeded or written by
            // the previous test; the false argument lets a tree that is not there pass without
            // throwing.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\OEM", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Setup", false);
        }

        // Runs the program on a WMI repository of the given instances and opens the key it writes.
        private static RegistryKey Run(string instances)
        {
            string repository = Path.GetTempFileName();
            File.WriteAllText(repository, "<wmi>" + instances + "</wmi>");
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", repository);
            // The WMI stub reads WMI_REPOSITORY on every query, so the variable must be set before
            // this call; the entry point gets an empty argument array.
            Assembly.Load("WMIAlririoCheck").EntryPoint.Invoke(null, new object[] { new string[0] });
            File.Delete(repository);
            return Registry.LocalMachine.OpenSubKey(@"Software\OEM\Power Management");
        }

        private static string Instance(string className, string property, string value)
        {
            // A null value gives no instance at all, so the class is missing from the repository
            // rather than present with an empty property; for example, a null vendor leaves
            // Win32_ComputerSystemProduct out entirely.
            return value == null ? "" : $@"<instance namespace=""root\cimv2"" class=""{className}""><property name=""{property}"">{value}</property></instance>";
        }

        private static void Seed(string keyName, string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName))
            {
                key.SetValue(name, value);
            }
        }

        [Fact]
        public void CreatesTheKeyAndMarksTheRunDone()
        {
            using (RegistryKey key = Run(""))
            {
                // GetValue returns a boxed int for a DWORD, so this equals 1 only if the program
                // stored an integer and not the string "1".
                Assert.Equal(1, key.GetValue("AlririoCheckDone"));
            }
        }

        /// <summary>
        /// The rows show the precedence: a GATEWAY Inc. brand outranks the Contoso manufacturer and
        /// names Gateway; with no brand, manufacturer eMachines names eMachines; vendor Packard
        /// Bell sets Alririo to 1 but writes no names; Contoso alone gives 0.
        /// </summary>
        [Theory]
        [InlineData("GATEWAY Inc.", "Contoso", null, 1, "Gateway", "Gateway Power Management")]
        [InlineData(null, "eMachines", null, 1, "eMachines", "eMachines Power Management")]
        [InlineData(null, "Contoso", "Packard Bell", 1, null, null)]
        [InlineData(null, "Contoso", "Contoso", 0, null, null)]
        public void DetectsTheOem(string brand, string manufacturer, string vendor, int alririo, string manufacturerName, string productName)
        {
            if (brand != null)
            {
                Seed(@"SOFTWARE\OEM\Metadata", "Brand", brand);
            }
            using (RegistryKey key = Run(Instance("Win32_ComputerSystem", "Manufacturer", manufacturer) + Instance("Win32_ComputerSystemProduct", "Vendor", vendor)))
            {
                Assert.Equal(alririo, key.GetValue("Alririo"));
                Assert.Equal(manufacturerName, key.GetValue("Manufacturer_Name"));
                Assert.Equal(productName, key.GetValue("Product_Name"));
            }
        }

        /// <summary>
        /// Only IMAGE_STATE_COMPLETE gives 1; another state, or no ImageState value at all, gives
        /// 0.
        /// </summary>
        [Theory]
        [InlineData("IMAGE_STATE_COMPLETE", 1)]
        [InlineData("IMAGE_STATE_UNDEPLOYABLE", 0)]
        [InlineData(null, 0)]
        public void ReadsTheAuditMode(string imageState, int currentSysMode)
        {
            if (imageState != null)
            {
                Seed(@"Software\Microsoft\Windows\CurrentVersion\Setup\State", "ImageState", imageState);
            }
            using (RegistryKey key = Run(""))
            {
                Assert.Equal(currentSysMode, key.GetValue("CurrentSysMode"));
            }
        }

        /// <summary>
        /// In these rows only APGe_0 with uStatus 65536 gives 0; the same status on APGe_1 counts
        /// as supported.
        /// </summary>
        [Theory]
        [InlineData(@"ACPI\PNP0C14\APGe_0", "65536", 0)]
        [InlineData(@"ACPI\PNP0C14\APGe_0", "1", 1)]
        [InlineData(@"ACPI\PNP0C14\APGe_1", "65536", 1)]
        public void ChecksTheBatteryButton(string instanceName, string uStatus, int batteryButtonSupported)
        {
            // Marking InstanceName as key puts it in the stub's Path, as
            // \\.\root\wmi:ECDeviceControl.InstanceName="ACPI\\PNP0C14\\APGe_0" with backslashes
            // doubled; the method element holds the uStatus that InvokeMethod hands back.
            string device = $@"<instance namespace=""root\wmi"" class=""ECDeviceControl""><property name=""InstanceName"" key=""true"">{instanceName}</property>"
                + $@"<method name=""GetBatteryButtonStatus""><property name=""uStatus"">{uStatus}</property></method></instance>";
            using (RegistryKey key = Run(device))
            {
                Assert.Equal(batteryButtonSupported, key.GetValue("BatteryButtonSupported"));
            }
        }

        [Theory]
        [InlineData("Iconia Tab W50", 1)]
        [InlineData("Aspire 5750", 0)]
        public void RecordsTheModel(string model, int tablet)
        {
            using (RegistryKey key = Run(Instance("Win32_ComputerSystem", "Model", model)))
            {
                // The model is expected back lowercased, so Iconia Tab W50 is stored as iconia tab
                // w50; only the Iconia row sets Tablet to 1.
                Assert.Equal(model.ToLowerInvariant(), key.GetValue("Model Name"));
                Assert.Equal(tablet, key.GetValue("Tablet"));
            }
        }
    }
}
