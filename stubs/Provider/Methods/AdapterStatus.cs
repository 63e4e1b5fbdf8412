// Part of the stand-in for the Intel WMI provider: adapter state and warnings (IANet_NetService
// GetAdapterStateBitmask, GetAdapterWarnings), identify (IANet_PhysicalEthernetAdapter.IdentifyAdapter) and the
// diagnostic tests (IANet_DiagTest.RunTest, which writes IANet_DiagResult instances).
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Management.Infrastructure;

namespace HostStubs.Provider.Methods
{
    internal static class AdapterStatus
    {
        public const long StateRecovery = 1, StateRollback = 2, StateSafeMode = 4;   // GetAdapterStateBitmask bits
        public const ulong WarnDcbSpeedIncompatible = 0x10000, WarnLldpAgentDisabled = 0x20000;
        public const uint FilterDcbHardening = 0x80;                                  // the warnings of DCB hardening
        public const int CapabilityIdentify = 41;
        public const uint DcbGroup = 8;

        private static int lastExecution;

        /// <summary>State bits of the adapter: recovery mode (the adapter state 3) is bit 1.</summary>
        [WmiMethod("IANet_NetService", "GetAdapterStateBitmask")]
        private static void GetAdapterStateBitmask(MethodCall call)
        {
            StoredInstance adapter = NetService.FindAdapter(call, call.InText("Adapter"));
            long state = adapter.Tag("state") == "3" ? StateRecovery : 0;
            call.Out("State", state, CimType.SInt64);
        }

        /// <summary>The adapter's warning bits of the groups asked for in Filter. DCB hardening: the LLDP agent is
        /// disabled (its DCB setting LLDPAgent is 0), or the link is slower than DCB needs (10 Gb/s).</summary>
        [WmiMethod("IANet_NetService", "GetAdapterWarnings")]
        private static void GetAdapterWarnings(MethodCall call)
        {
            StoredInstance adapter = NetService.FindAdapter(call, call.InText("Adapter"));
            uint filter = Convert.ToUInt32(call.In("Filter") ?? 0u);
            ulong warnings = 0;

            if ((filter & FilterDcbHardening) != 0)
            {
                StoredInstance lldp = call.Repo.InstancesOf(call.Namespace, "IANet_AdapterSetting").FirstOrDefault(s =>
                    s.Text("ParentId").Equals(adapter.Text("DeviceID"), StringComparison.OrdinalIgnoreCase)
                    && s.Text("GroupId") == DcbGroup.ToString() && s.Text("Caption") == "LLDPAgent");
                if (lldp != null && lldp.Text("CurrentValue") == "0") warnings |= WarnLldpAgentDisabled;

                Match speed = Regex.Match(adapter.Text("SpeedString"), @"^(\d+(\.\d+)?) (M|G)b/s");
                if (speed.Success && double.Parse(speed.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)
                                     * (speed.Groups[3].Value == "M" ? 0.001 : 1) < 10)
                    warnings |= WarnDcbSpeedIncompatible;
            }
            call.Out("Warnings", warnings, CimType.UInt64);
        }

        /// <summary>Blinks the adapter's LED for nSeconds (1..120); 0 stops it.</summary>
        [WmiMethod("IANet_PhysicalEthernetAdapter", "IdentifyAdapter")]
        private static void IdentifyAdapter(MethodCall call)
        {
            StoredInstance adapter = call.Target;
            if (!(adapter["Capabilities"] is ushort[] caps) || !caps.Contains((ushort)CapabilityIdentify))
                throw new CimException("Not supported: " + adapter.Text("Name") + " cannot identify itself.");
            uint seconds = Convert.ToUInt32(call.In("nSeconds") ?? 0u);
            if (seconds > 120) throw new CimException("Invalid parameter: nSeconds must be 0 to 120.");

            // No LED blinks in this stub: the call only records, in the blinkingUntil tag, when
            // blinking would end, and 0 removes that tag. The real provider makes the adapter's
            // LED blink.
            if (seconds == 0) adapter.Tags.Remove("blinkingUntil");
            else adapter.Tags["blinkingUntil"] = DateTime.UtcNow.AddSeconds(seconds).ToString("o");
        }

        /// <summary>Runs the test on the adapter (SystemElement) and replaces the test's results with the new one.</summary>
        [WmiMethod("IANet_DiagTest", "RunTest")]
        private static void RunTest(MethodCall call)
        {
            StoredInstance test = call.Target;
            StoredInstance adapter = call.InRef("SystemElement") ?? throw new CimException("Invalid parameter: SystemElement is required.");
            if (!call.Repo.AssociatedInstances(test, null, null, null, null).Contains(adapter))
                throw new CimException($"Invalid parameter: {test.Text("Caption")} is not a test of {adapter.Text("Name")}.");

            string text;
            bool passed;
            // No test runs here: the outcome is read from stored adapter properties (DeviceStatus
            // 1 passes the hardware test, MediaType 1 the cable test). The real provider tests the
            // device, cable or link.
            switch (test.Text("TestCategoryId"))
            {
                case "1":   // hardware
                    passed = adapter.Text("DeviceStatus") == "1";
                    text = passed ? "The EEPROM, registers, FIFO, interrupt and loopback tests passed."
                                  : "The device is not working: " + adapter.Text("DeviceStatusString") + ".";
                    break;
                case "2":   // cable
                    passed = adapter.Text("MediaType") == "1";
                    text = passed ? "The cable is good: all pairs are connected and the length is within limits."
                                  : "The cable test needs copper media.";
                    break;
                default:    // connection
                    passed = adapter.Text("DeviceStatus") == "1" && !adapter.Text("SpeedString").StartsWith("Not", StringComparison.OrdinalIgnoreCase);
                    text = passed ? "The link is up at " + adapter.Text("SpeedString") + "."
                                  : "There is no link.";
                    break;
            }

            foreach (StoredInstance old in call.Repo.InstancesOf(call.Namespace, "IANet_DiagResult")
                                                    .Where(r => r.Text("DiagnosticName") == test.Text("Name")).ToList())
                call.Repo.Remove(old);

            var result = new StoredInstance { Class = call.Repo.GetClass(call.Namespace, "IANet_DiagResult") };
            result["DiagnosticName"] = test.Text("Name");
            result["ExecutionID"] = (++lastExecution).ToString();
            result["Caption"] = test["Caption"];
            result["AdapterName"] = adapter["Name"];
            result["TestResult"] = passed ? "Passed" : "Failed";
            result["ExtendedResult"] = text + "\\n";      // the provider ends lines with a literal \n
            call.Repo.Add(result);
        }
    }
}
