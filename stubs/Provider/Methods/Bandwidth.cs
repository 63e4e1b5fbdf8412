// Part of the stand-in for the Intel WMI provider: bandwidth of the partitions of a partitioned port (NIC
// partitioning). Each partition is an IANet_NetNode (DeviceGuid: the partition's adapter) tagged port="..." with
// the port it belongs to; IANet_NetService GetPartitionsForPort reads them, ValidateAndSetBandwidthsForPort
// checks and stores new minimum and maximum percentages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Management.Infrastructure;

namespace HostStubs.Provider.Methods
{
    internal static class Bandwidth
    {
        // The three rule codes the cmdlets point to their help for; the others are this stand-in's own.
        public const uint MinimumsNotHundred = 0x340000BF;
        public const uint PercentOutOfRange = 0x340000C3;
        public const uint MaximumBelowMinimum = 0x340000D2;
        public const uint NotPartitioned = 0x34000020;
        public const uint NotOnePort = 0x34000021;

        private const string PartitionClass = "IANet_NetNode";

        /// <summary>The partitions of the port, in partition order.</summary>
        private static List<StoredInstance> PortPartitions(MethodCall call, string port)
            => call.Repo.InstancesOf(call.Namespace, PartitionClass).Where(p => p.Tag("port") == port)
                   .OrderBy(p => Convert.ToInt32(p["PartitionNumber"])).ToList();

        /// <summary>All partitions of the port of the adapter szDeviceID; a stop message if the port is not partitioned.</summary>
        [WmiMethod("IANet_NetService", "GetPartitionsForPort")]
        private static void GetPartitionsForPort(MethodCall call)
        {
            string deviceId = call.InText("szDeviceID");
            StoredInstance own = call.Repo.InstancesOf(call.Namespace, PartitionClass)
                .FirstOrDefault(p => p.Text("DeviceGuid").Equals(deviceId, StringComparison.OrdinalIgnoreCase));
            if (own == null)
            {
                StoredInstance adapter = NetService.FindAdapter(call, deviceId);
                call.Message(MethodCall.Stop, NotPartitioned, $"The port of {adapter.Text("Name")} is not partitioned.");
                return;
            }
            call.Out("Partitions", PortPartitions(call, own.Tag("port")).Select(p => call.Repo.ToClient(p)).ToArray(), CimType.InstanceArray);
        }

        /// <summary>Checks the new percentages of all partitions of one port: each minimum 0..100 and together 100,
        /// each maximum 1..100 and not below the partition's minimum. SetValuesOnNoError 2 stores them when they pass.</summary>
        [WmiMethod("IANet_NetService", "ValidateAndSetBandwidthsForPort")]
        private static void ValidateAndSetBandwidthsForPort(MethodCall call)
        {
            var given = ((call.In("partitions") as IEnumerable) ?? new object[0]).Cast<object>()
                .Select(o => CimValues.Unwrap(o) as CimInstance).ToList();
            var stored = given.Select(p => p == null ? null : call.Repo.TryFind(call.Namespace, p)).ToList();
            string port = stored.FirstOrDefault()?.Tag("port");
            if (port == null || stored.Any(s => s == null || s.Tag("port") != port) || stored.Distinct().Count() != stored.Count
                || stored.Count != PortPartitions(call, port).Count)
            {
                call.Message(MethodCall.Stop, NotOnePort, "The partitions given are not all the partitions of one port.");
                return;
            }

            var min = new long[given.Count];
            var max = new long[given.Count];
            for (int i = 0; i < given.Count; i++)
            {
                string partition = stored[i].Text("PartitionNumber");
                if (!Percent(given[i], "MinBWPercent", out min[i]) || min[i] < 0 || min[i] > 100)
                    call.Message(MethodCall.Stop, PercentOutOfRange, $"The minimum bandwidth of partition {partition} must be 0 to 100 percent.");
                else if (!Percent(given[i], "MaxBWPercent", out max[i]) || max[i] < 1 || max[i] > 100)
                    call.Message(MethodCall.Stop, PercentOutOfRange, $"The maximum bandwidth of partition {partition} must be 1 to 100 percent.");
                else if (max[i] < min[i])
                    call.Message(MethodCall.Stop, MaximumBelowMinimum, $"The maximum bandwidth of partition {partition} ({max[i]}%) is below its minimum ({min[i]}%).");
                if (call.Stopped) return;
            }
            if (min.Sum() != 100)
            {
                call.Message(MethodCall.Stop, MinimumsNotHundred, $"The minimum bandwidths of the partitions add up to {min.Sum()} percent; they must add up to 100.");
                return;
            }

            if (Convert.ToUInt32(call.In("SetValuesOnNoError") ?? 0u) != 2) return;
            for (int i = 0; i < given.Count; i++)
            {
                stored[i]["MinBWPercent"] = (uint)min[i];
                stored[i]["MaxBWPercent"] = (uint)max[i];
            }
        }

        private static bool Percent(CimInstance partition, string property, out long value)
        {
            value = 0;
            object v = CimValues.Unwrap(partition.CimInstanceProperties[property]?.Value);
            try { value = Convert.ToInt64(v is string s ? s.Trim() : v); return v != null; }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { return false; }
        }
    }
}
