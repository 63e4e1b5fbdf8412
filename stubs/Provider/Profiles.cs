// Part of the stand-in for the Intel WMI provider: performance profiles. A stored instance may carry the
// provider-side tag profiles="StandardServer VirtualizationServer" (names or numbers); an enumeration with the
// custom option IANet_PartialData = mask returns only instances tagged with a profile in that mask.
using System;
using System.Collections.Generic;

namespace HostStubs.Provider
{
    internal static class Profiles
    {
        public static readonly Dictionary<string, int> Bits = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["StandardServer"] = 0x800,
            ["WebServer"] = 0x1000,
            ["StorageServer"] = 0x2000,
            ["VirtualizationServer"] = 0x4000,
            ["LowLatency"] = 0x8000,
            ["StorageVirtualizationServer"] = 0x10000,
        };

        public static int Of(StoredInstance si)
        {
            int mask = 0;
            foreach (string name in (si.Tag("profiles") ?? "").Split(new[] { ' ', ',', '|' }, StringSplitOptions.RemoveEmptyEntries))
                mask |= Bits.TryGetValue(name, out int bit) ? bit : Convert.ToInt32(name, name.StartsWith("0x") ? 16 : 10);
            return mask;
        }
    }
}
