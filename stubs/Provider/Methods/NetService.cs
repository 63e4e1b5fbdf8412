// Part of the stand-in for the Intel WMI provider: methods of IANet_NetService (client sets, adapter state).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Management.Infrastructure;

namespace HostStubs.Provider.Methods
{
    internal static class NetService
    {
        /// <summary>Base class of everything GetAdapterState can be asked about (matched by DeviceID).</summary>
        public const string AdapterBaseClass = "IANet_EthernetAdapter";
        public const uint InvalidClientSet = 0x34000010;   // this stand-in's code for "no such client set"

        private static uint lastHandle;
        private static readonly HashSet<uint> openSets = new HashSet<uint>();

        [WmiMethod("IANet_NetService", "beginApply")]
        private static void BeginApply(MethodCall call)
        {
            uint handle = ++lastHandle;
            openSets.Add(handle);
            call.Out("ClientSetHandle", handle, CimType.UInt32);
        }

        [WmiMethod("IANet_NetService", "Apply")]
        private static void Apply(MethodCall call)
        {
            uint handle = Convert.ToUInt32(call.In("ClientSetHandle") ?? 0u);
            if (!openSets.Remove(handle))
                call.Message(MethodCall.Stop, InvalidClientSet, $"The client set {handle} is not open.");
        }

        [WmiMethod("IANet_NetService", "GetAdapterState")]
        private static void GetAdapterState(MethodCall call)
        {
            StoredInstance adapter = FindAdapter(call, call.InText("Adapter"));
            call.Out("State", long.Parse(adapter.Tag("state") ?? "0"), CimType.SInt64);
        }

        /// <summary>The adapter with this DeviceID; CimException when there is none.</summary>
        public static StoredInstance FindAdapter(MethodCall call, string deviceId)
            => call.Repo.All(call.Namespace).FirstOrDefault(i => i.Class.IsA(AdapterBaseClass)
                   && string.Equals(i.Text("DeviceID"), deviceId, StringComparison.OrdinalIgnoreCase))
               ?? throw new CimException("Not found: adapter " + deviceId);
    }
}
