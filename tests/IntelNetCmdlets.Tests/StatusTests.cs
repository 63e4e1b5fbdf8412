/*
 * Runs the status, bandwidth, diagnostics, identify and iSCSI crash-dump cmdlets on a machine with
 * three Intel adapters and one Realtek adapter. 'Ethernet 1' is the partitioned X710, 'Ethernet 2'
 * is the X710 #2 and 'Ethernet 3' is the I350-T2. Unnamed calls skip adapters that lack a feature
 * without error, while a named adapter lacking it gives one error. Bandwidth tests restore the
 * partitions in finally blocks because the machine is shared by every test in the process.
 */
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace IntelNetCmdlets.Tests
{
    // Get-IntelNetAdapterStatus, the bandwidth cmdlets, Test-IntelNetDiagnostics, Test-IntelNetIdentifyAdapter,
    // Get/Set-IntelNetIscsiBootCrashDump
    public class StatusTests
    {
        private const string Realtek = "'Realtek PCIe GbE Family Controller'";
        /// <summary>
        /// For the non-Intel adapter this text is a warning from the bandwidth Get but an error
        /// from the Set and Test cmdlets.
        /// </summary>
        private const string NotIntel = "Realtek PCIe GbE Family Controller is not an Intel adapter; it is left unchanged.";
        /// <summary>
        /// Appended to every bandwidth error, after the provider's own sentence.
        /// </summary>
        private const string SeeHelp = "See Get-Help Get-IntelNetAdapterBandwidthPercentages for the bandwidth rules.";

        // Runs the script and returns the given fields of each object written out, joined by '|'.
        private static string[] Rows(PowerShellHost ps, string script, params string[] fields)
        {
            // Builds one PowerShell expression that joins the fields with '|'. For fields Name and
            // LinkStatus it gives "$($_.Name)" + '|' + "$($_.LinkStatus)". A field may be any
            // member path, such as CimInstanceProperties['Caption'].Value, unlike Values, which
            // only reads CIM properties.
            string row = string.Join(" + '|' + ", fields.Select(f => "\"$($_." + f + ")\""));
            // The parentheses collect the whole output of the script before ForEach-Object runs,
            // as in PowerShellHost.Values.
            return ps.Run("(" + script + ") | ForEach-Object { " + row + " }").Select(r => r.ToString()).ToArray();
        }

        /// <summary>
        /// Gives one 'min/max' string per partition of the named adapter's port, for example
        /// '25/100', so a whole port can be compared before and after a change.
        /// </summary>
        private static string Partitions(string name)
            => "(Get-IntelNetAdapterBandwidthPercentages -Name '" + name + "' -NicPartitionView) | ForEach-Object { \"$($_.CimInstanceProperties['MinBWPercent'].Value)/$($_.CimInstanceProperties['MaxBWPercent'].Value)\" }";

        [Fact]
        public void StatusGeneralListsTheIntelAdaptersOrTheOneNamed()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                // The general status includes the Realtek adapter and reports EEE as 'Not
                // supported' where the adapter lacks it.
                Assert.Equal(new[] { "Intel(R) Ethernet Converged Network Adapter X710|10 Gb/s|Not supported",
                                     "Intel(R) Ethernet Converged Network Adapter X710 #2|10 Gb/s|Not supported",
                                     "Intel(R) Ethernet Server Adapter I350-T2|1 Gb/s|Enabled",
                                     "Realtek PCIe GbE Family Controller|1 Gb/s|Not supported" },
                             Rows(ps, "Get-IntelNetAdapterStatus -Status General", "Name", "LinkStatus", "EEEString"));

                Assert.Equal(new[] { "Intel(R) Ethernet Server Adapter I350-T2|The device is working properly" },
                             Rows(ps, "Get-IntelNetAdapterStatus -Status General -Name 'Ethernet 3'", "Name", "DeviceStatusString"));
                // No warning here, although the bandwidth cmdlets warn about the Realtek adapter.
                Assert.Empty(ps.Warnings);
            }
        }

        [Fact]
        public void StatusDcbGivesDcbSettingsAndWarningsOrDcbRequired()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                // Two DCB adapters give two settings each. The second has its LLDP agent disabled,
                // which also raises the warning checked next.
                Assert.Equal(new[] { "Quality of Service|Enabled", "LLDP Agent|Enabled", "Quality of Service|Enabled", "LLDP Agent|Disabled" },
                             Rows(ps, "Get-IntelNetAdapterStatus -Status DCB", "DisplayName", "DisplayValue"));
                Assert.Equal(new[] { "Ethernet 2: the LLDP agent is disabled, so DCB cannot exchange settings with the link partner." }, ps.Warnings);
                Assert.Empty(ps.Errors);

                // The I350-T2 has no DCB, so naming it writes nothing and gives one error.
                Assert.Empty(ps.Run("Get-IntelNetAdapterStatus -Status DCB -Name 'Ethernet 3'"));
                Assert.Equal(new[] { "The adapter does not support Data Center Bridging (DCB), or DCB is not installed." }, ps.Errors);
            }
        }

        [Fact]
        public void StatusVirtualizationGivesVirtualPortsOrVmqRequired()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                // Only VMQ ports carry a numeric CPU; SR-IOV ports report 'VCPU'.
                Assert.Equal(new[] { "Default|0|0|183204", "VMQ|1|2|52011", "VMQ|2|4|7310", "SR-IOV|1|VCPU|90412", "SR-IOV|2|VCPU|15336" },
                             Rows(ps, "Get-IntelNetAdapterStatus -Status Virtualization -Name 'Ethernet 1'", "Type", "VportID", "CPUID", "RxPackets"));
                // Distinct is needed because one adapter writes several virtual-port rows; only
                // the first X710 has any.
                Assert.Equal(new[] { "Intel(R) Ethernet Converged Network Adapter X710" },
                             Rows(ps, "Get-IntelNetAdapterStatus -Status Virtualization", "AdapterName").Distinct());
                Assert.Empty(ps.Errors);

                // Naming the X710 #2, which lacks VMQ, gives the error instead of being skipped.
                Assert.Empty(ps.Run("Get-IntelNetAdapterStatus -Status Virtualization -Name 'Ethernet 2'"));
                Assert.Equal(new[] { "Virtual Machine Queues (VMQ) must be enabled on the adapter." }, ps.Errors);
            }
        }

        [Fact]
        public void StatusFcoeGivesTheFcoeStatisticsOfFcoeAdapters()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                // Only the FCoE adapter writes statistics, so one value comes back and no error is
                // raised.
                Assert.Equal(new[] { "1048576" }, ps.Values("Get-IntelNetAdapterStatus -Status FCoE", "RxFrames"));
                Assert.Empty(ps.Errors);
                // '*X710' must end in X710, so the '#2' adapter does not match; its DeviceID
                // equals the DeviceGuid returned for 'Ethernet 1' below.
                Assert.Equal(new[] { "{5B3D2A10-0E6C-4C1F-9A52-1F0B7C3E9A01}" }, ps.Values("Get-IntelNetAdapterStatus -Status FCoE -Name '*X710'", "DeviceID"));
            }
        }

        [Fact]
        public void GetBandwidthGivesTheAdaptersPartitionOrAllOfThePort()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                // Without -NicPartitionView only the named adapter's own partition is returned.
                Assert.Equal(new[] { "{5B3D2A10-0E6C-4C1F-9A52-1F0B7C3E9A01}|1" },
                             Rows(ps, "Get-IntelNetAdapterBandwidthPercentages -Name 'Ethernet 1'", "DeviceGuid", "PartitionNumber"));
                // With -NicPartitionView every partition of each matched port is listed: four on
                // the first X710 and two on the X710 #2.
                Assert.Equal(new[] { "1", "2", "3", "4", "1", "2" },
                             ps.Values("Get-IntelNetAdapterBandwidthPercentages -Name '*X710*' -NicPartitionView", "PartitionNumber"));

                // The I350-T2 is not partitioned, so it has nothing to report.
                ps.Run("Get-IntelNetAdapterBandwidthPercentages -Name 'Ethernet 3'");
                Assert.Equal(new[] { "The port of Intel(R) Ethernet Server Adapter I350-T2 is not partitioned." }, ps.Errors);
            }
        }

        [Fact]
        public void SetMaximumBandwidthStoresTheNewMaximum()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                try
                {
                    Assert.Equal(new[] { "60" }, ps.Values("Set-IntelNetAdapterMaximumBandwidthPercentage -Name 'Ethernet 2' -MaxBwPercent 60", "MaxBWPercent"));
                    Assert.Equal(new[] { "60" }, ps.Values("Get-IntelNetAdapterBandwidthPercentages -Name 'Ethernet 2'", "MaxBWPercent"));

                    // 101 is refused with a message naming partition 1, and the help hint is
                    // appended.
                    ps.Run("Set-IntelNetAdapterMaximumBandwidthPercentage -Name 'Ethernet 2' -MaxBwPercent 101");
                    Assert.Equal(new[] { "The maximum bandwidth of partition 1 must be 1 to 100 percent. " + SeeHelp }, ps.Errors);
                }
                finally
                {
                    // Puts the maximum back to 100 even when an assertion above fails, because
                    // later tests read these partitions.
                    ps.Run("Set-IntelNetAdapterMaximumBandwidthPercentage -Name 'Ethernet 2' -MaxBwPercent 100");
                }
            }
        }

        [Fact]
        public void SetMinimumBandwidthStoresTheNewMinimums()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                try
                {
                    // The four minimums add up to 100, so the provider accepts them; the maximums
                    // stay at 100, as the next check shows.
                    Assert.Equal(new[] { "40", "20", "20", "20" },
                                 ps.Values("Set-IntelNetAdapterMinimumBandwidthPercentage -Name 'Ethernet 1' -Partition1 40 -Partition2 20 -Partition3 20 -Partition4 20", "MinBWPercent"));
                    Assert.Empty(ps.Errors);
                    Assert.Equal(new[] { "40/100", "20/100", "20/100", "20/100" }, ps.Run(Partitions("Ethernet 1")).Select(r => r.ToString()));
                }
                finally
                {
                    // Restores 25 percent per partition through the piped adapter, whatever the
                    // try block did.
                    ps.Run("Get-IntelNetAdapter -Name 'Ethernet 1' | Set-IntelNetAdapterMinimumBandwidthPercentage -Partition1 25 -Partition2 25 -Partition3 25 -Partition4 25");
                }
            }
        }

        [Fact]
        public void SetMinimumBandwidthRefusedByTheProviderGivesItsMessageAndHelp()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                // The before string is a snapshot of the partitions, used to show that the refused
                // change altered nothing.
                string before = string.Join(",", ps.Run(Partitions("Ethernet 2")));

                // Only Partition1 is given, so the minimums add up to 30 and the provider refuses
                // the change.
                Assert.Empty(ps.Run("Set-IntelNetAdapterMinimumBandwidthPercentage -Name 'Ethernet 2' -Partition1 30"));
                Assert.Equal(new[] { "The minimum bandwidths of the partitions add up to 30 percent; they must add up to 100. " + SeeHelp }, ps.Errors);
                Assert.Equal(before, string.Join(",", ps.Run(Partitions("Ethernet 2"))));
            }
        }

        [Fact]
        public void SetMinimumBandwidthBeyondThePartitionCountGivesInvalidPartitions()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                // The values add up to 100, yet a third partition does not exist on this
                // two-partition port.
                Assert.Empty(ps.Run("Set-IntelNetAdapterMinimumBandwidthPercentage -Name 'Ethernet 2' -Partition1 50 -Partition2 25 -Partition3 25"));
                Assert.Equal(new[] { "Adapter Intel(R) Ethernet Converged Network Adapter X710 #2 has 2 partitions; a partition number given is out of range." }, ps.Errors);
            }
        }

        [Fact]
        public void DiagnosticsRunTheTestsOfTheCategory()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                // These fields are CIM properties, so Rows reads them through
                // CimInstanceProperties. -Test All runs the hardware, cable and connection tests
                // in that order.
                string[] all = Rows(ps, "Test-IntelNetDiagnostics -Name 'Ethernet 1' -Test All",
                                    "CimInstanceProperties['Caption'].Value", "CimInstanceProperties['TestResult'].Value", "CimInstanceProperties['ExtendedResult'].Value");
                Assert.Equal(new[] { "Hardware Test|Passed|The EEPROM, registers, FIFO, interrupt and loopback tests passed.",
                                     "Cable Test|Passed|The cable is good: all pairs are connected and the length is within limits.",
                                     "Connection Test|Passed|The link is up at 10 Gb/s." }, all);

                // The unnamed call gives three results and one error, the NotIntel text, so the
                // Realtek adapter is reported rather than tested.
                Assert.Equal(new[] { "Hardware Test", "Hardware Test", "Hardware Test" }, ps.Values("Test-IntelNetDiagnostics -Test Hardware", "Caption"));
                Assert.Equal(new[] { NotIntel }, ps.Errors);
                // The piped I350-T2 reports its 1 Gb/s link, matching its general status.
                Assert.Equal(new[] { "The link is up at 1 Gb/s." }, ps.Values("Get-IntelNetAdapter -Name 'Ethernet 3' | Test-IntelNetDiagnostics -Test Connection", "ExtendedResult"));

                // The X710 #2 refuses the cable test; there is no output, only the error.
                Assert.Empty(ps.Run("Test-IntelNetDiagnostics -Name 'Ethernet 2' -Test Cable"));
                Assert.Equal(new[] { "The diagnostic tests cannot be run on adapter Intel(R) Ethernet Converged Network Adapter X710 #2." }, ps.Errors);
            }
        }

        [Fact]
        public void IdentifyBlinksForTheSecondsGiven()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                Stopwatch watch = Stopwatch.StartNew();
                Assert.Empty(ps.Run("Test-IntelNetIdentifyAdapter -Name 'Ethernet 1' -Seconds 1"));
                Assert.Empty(ps.Errors);
                // At least 1000 ms shows that the call blocks for the requested blink time; 5000
                // leaves room for run time.
                Assert.InRange(watch.ElapsedMilliseconds, 1000, 5000);
            }
        }

        [Fact]
        public void IdentifyRefusesSecondsOutOfRangeUnknownNamesAndAdaptersWithoutIdentify()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                // 0 and 121 are refused with the same message; 1 is accepted in the test above.
                foreach (string seconds in new[] { "0", "121" })
                {
                    ps.Run("Test-IntelNetIdentifyAdapter -Name 'Ethernet 1' -Seconds " + seconds);
                    Assert.Equal(new[] { "The value of parameter Seconds is not valid; it must be an integer in the allowed range." }, ps.Errors);
                }
                // The X710 #2 cannot identify and says so, even when it is piped in.
                ps.Run("Get-IntelNetAdapter -Name 'Ethernet 2' | Test-IntelNetIdentifyAdapter -Seconds 1");
                Assert.Equal(new[] { "The adapter does not support this test." }, ps.Errors);

                ps.Run("Test-IntelNetIdentifyAdapter -Name 'NoSuchAdapter' -Seconds 1");
                Assert.Equal(new[] { "No adapter matches the given name." }, ps.Errors);
            }
        }

        [Fact]
        public void IscsiBootCrashDumpIsEnabledAndDisabled()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                // These cmdlets write plain messages rather than CIM objects, so their results are
                // compared as strings.
                Assert.Equal(new[] { "The iSCSI boot crash dump setting was changed." }, ps.Run("Set-IntelNetIscsiBootCrashDump -Enable").Select(r => r.ToString()));
                Assert.Equal(new[] { "iSCSI boot crash dump is enabled." }, ps.Run("Get-IntelNetIscsiBootCrashDump").Select(r => r.ToString()));

                ps.Run("Set-IntelNetIscsiBootCrashDump -Disable");
                Assert.Equal(new[] { "iSCSI boot crash dump is disabled." }, ps.Run("Get-IntelNetIscsiBootCrashDump").Select(r => r.ToString()));

                // Neither -Enable nor -Disable is given, which is refused with the parameter-set
                // message.
                ps.Run("Set-IntelNetIscsiBootCrashDump");
                Assert.Equal(new[] { "The parameters given cannot be used together, or a required parameter is missing." }, ps.Errors);
            }
        }

        [Fact]
        public void NonIntelAdaptersAreReportedAndLeftAlone()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                // The bandwidth Get on the Realtek adapter writes nothing and only warns.
                Assert.Empty(ps.Run("Get-IntelNetAdapterBandwidthPercentages -Name " + Realtek));
                Assert.Equal(new[] { NotIntel }, ps.Warnings);

                foreach (string script in new[] { "Set-IntelNetAdapterMaximumBandwidthPercentage -MaxBwPercent 50 -Name ",
                                                   "Set-IntelNetAdapterMinimumBandwidthPercentage -Partition1 100 -Name ",
                                                   "Test-IntelNetDiagnostics -Test All -Name ",
                                                   "Test-IntelNetIdentifyAdapter -Seconds 1 -Name " })
                {
                    // Each Set or Test cmdlet writes nothing and gives the same text as an error.
                    Assert.Empty(ps.Run(script + Realtek));
                    Assert.Equal(new[] { NotIntel }, ps.Errors);
                }
            }
        }
    }
}
