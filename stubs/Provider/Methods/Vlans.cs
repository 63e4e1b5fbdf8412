// Stands in for the VLAN part of the Intel WMI provider: the VLAN service of each parent (IANet_802dot1QVLANService),
// the VLANs it makes (IANet_VLAN) and their jumbo packet setting (IANet_VLANSettingEnum): validating and creating
// VLANs, changing, validating removal and deleting them, validating, setting and resetting the setting.
// The parent of a VLAN is whatever its ParentId names (an adapter's DeviceID, or a team's logical adapter's).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Management.Infrastructure;

namespace HostStubs.Provider.Methods
{
    internal static class Vlans
    {
        public const uint InvalidVlanId = 0x34000040;   // this stand-in's code for "VLAN ID not acceptable"
        public const uint VlanIdInUse = 0x34000041;     // this stand-in's code for "VLAN ID already on the parent"
        public const uint NoSuchSetting = 0x34000042;   // this stand-in's code for "the VLAN has no such setting"
        public const long MaxVlanId = 4094;

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static IEnumerable<StoredInstance> VlansOf(MethodCall call, string parentId)
            => call.Repo.InstancesOf(call.Namespace, "IANet_VLAN").Where(v => Same(v.Text("ParentId"), parentId));

        private static IEnumerable<StoredInstance> SettingsOf(Repository repo, string ns, StoredInstance vlan)
            => repo.InstancesOf(ns, "IANet_VLANSettingEnum").Where(s => Same(s.Text("ParentId"), vlan.Text("Name")));

        /// <summary>The parent's id: a service's ParentId, an adapter's DeviceID.</summary>
        private static string ParentIdOf(StoredInstance target)
            => target.Class.IsA("IANet_802dot1QVLANService") ? target.Text("ParentId") : target.Text("DeviceID");

        private static string ParentName(MethodCall call, string parentId)
        {
            StoredInstance parent = call.Repo.InstancesOf(call.Namespace, NetService.AdapterBaseClass)
                .FirstOrDefault(a => Same(a.Text("DeviceID"), parentId));
            return parent == null || parent.Text("Name") == "" ? parentId : parent.Text("Name");
        }

        /// <summary>The numbers of "10,20,..."; a stop message for each one that is not a VLAN ID.</summary>
        private static List<long> Numbers(MethodCall call, string list)
        {
            var numbers = new List<long>();
            foreach (string item in (list ?? "").Split(','))
            {
                if (long.TryParse(item.Trim(), out long n) && n >= 0 && n <= MaxVlanId)
                    numbers.Add(n);
                else
                    call.Message(MethodCall.Stop, InvalidVlanId, $"The VLAN ID '{item.Trim()}' is not valid; allowed: 0 to {MaxVlanId}.");
            }
            return numbers;
        }

        /// <summary>New VLAN IDs for a parent: valid, not on the parent yet (other than on the VLAN being changed), not twice.</summary>
        private static List<long> CheckNew(MethodCall call, string parentId, string list, StoredInstance changing = null)
        {
            List<long> numbers = Numbers(call, list);
            var taken = new HashSet<long>(VlansOf(call, parentId).Where(v => v != changing).Select(v => Convert.ToInt64(v["VLANNumber"])));
            foreach (long n in numbers)
                if (!taken.Add(n))
                    call.Message(MethodCall.Stop, VlanIdInUse, $"The VLAN ID {n} is already in use on '{ParentName(call, parentId)}'.");
            return numbers;
        }

        [WmiMethod("IANet_EthernetAdapter", "ValidateCreateVLAN")]
        [WmiMethod("IANet_802dot1QVLANService", "ValidateCreateVLAN")]
        private static void ValidateCreateVLAN(MethodCall call)
        {
            CheckNew(call, ParentIdOf(call.Target), call.InText("VLANNumbers"));
        }

        /// <summary>Makes the VLANs (named VLAN&lt;id&gt;), each with its jumbo packet setting; VLANpath lists them.</summary>
        [WmiMethod("IANet_802dot1QVLANService", "CreateMultipleVLANs")]
        private static void CreateMultipleVLANs(MethodCall call)
        {
            string parentId = ParentIdOf(call.Target);
            List<long> numbers = CheckNew(call, parentId, call.InText("VLANNumbers"));
            if (call.Stopped) return;

            var created = new List<CimInstance>();
            foreach (long n in numbers)
            {
                var vlan = new StoredInstance { Class = call.Repo.GetClass(call.Namespace, "IANet_VLAN") };
                vlan["Name"] = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
                vlan["ParentId"] = parentId;
                vlan["VLANNumber"] = (uint)n;
                vlan["VLANID"] = (uint)n;
                vlan["VLANName"] = "VLAN" + n;
                call.Repo.Add(vlan);
                call.Repo.Add(JumboPacketSetting(call, vlan));
                created.Add(call.Repo.ToClient(vlan));
            }
            call.Out("VLANpath", created.ToArray(), CimType.ReferenceArray);
        }

        private static StoredInstance JumboPacketSetting(MethodCall call, StoredInstance vlan)
        {
            var s = new StoredInstance { Class = call.Repo.GetClass(call.Namespace, "IANet_VLANSettingEnum") };
            s["Caption"] = "*JumboPacket";
            s["ParentId"] = vlan["Name"];
            s["ParentType"] = "VLAN";
            s["Name"] = vlan["VLANName"];
            s["DisplayName"] = "Jumbo Packet";
            s["RegistryKeyword"] = "*JumboPacket";
            s["ExposeLevel"] = 0u;
            s["GroupId"] = 0u;
            s["DetailId"] = 0u;
            s["DisplayValue"] = "Disabled";
            s["CurrentValue"] = 1514L;
            s["DefaultValue"] = 1514L;
            s["PossibleValues"] = new[] { "1514", "4088", "9014" };
            s["PossibleDisplayValues"] = new[] { "Disabled", "4088 Bytes", "9014 Bytes" };
            return s;
        }

        [WmiMethod("IANet_802dot1QVLANService", "ValidateRemoveVLANs")]
        private static void ValidateRemoveVLANs(MethodCall call)
        {
            Numbers(call, call.InText("VLANNumbers"));
        }

        [WmiMethod("IANet_VLAN", "ValidateUpdate")]
        private static void ValidateUpdate(MethodCall call)
        {
            CheckNew(call, call.Target.Text("ParentId"), call.InText("VLANNumber"), call.Target);
        }

        /// <summary>Put of a VLAN: its name and number change (VLANID follows the number); its parent stays.</summary>
        [WmiIntrinsic("IANet_VLAN", Intrinsic.Modify)]
        private static void ModifyVlan(IntrinsicCall call)
        {
            call.Repo.StoreNonKeyProperties(call.Stored, call.Client, "ParentId", "VLANID");
            call.Stored["VLANID"] = call.Stored["VLANNumber"];
            foreach (StoredInstance s in SettingsOf(call.Repo, call.Namespace, call.Stored))
                s["Name"] = call.Stored["VLANName"];
        }

        [WmiIntrinsic("IANet_VLAN", Intrinsic.Delete)]
        private static void DeleteVlan(IntrinsicCall call)
        {
            foreach (StoredInstance s in SettingsOf(call.Repo, call.Namespace, call.Stored).ToList())
                call.Repo.Remove(s);
        }

        private static StoredInstance Setting(MethodCall call)
        {
            StoredInstance s = SettingsOf(call.Repo, call.Namespace, call.Target).FirstOrDefault(x => Same(x.Text("Caption"), call.InText("SettingName")));
            if (s == null)
                call.Message(MethodCall.Stop, NoSuchSetting, $"The VLAN '{call.Target.Text("VLANName")}' has no setting '{call.InText("SettingName")}'.");
            return s;
        }

        [WmiMethod("IANet_VLAN", "ValidateSetting")]
        private static void ValidateSetting(MethodCall call)
        {
            StoredInstance s = Setting(call);
            if (s != null) SettingRules.Report(call, s, SettingRules.FromCurrent(s, call.In("Value")));
        }

        [WmiMethod("IANet_VLAN", "ValidateSettingEx")]
        private static void ValidateSettingEx(MethodCall call)
        {
            StoredInstance s = Setting(call);
            if (s != null) SettingRules.Report(call, s, SettingRules.FromDisplay(s, call.In("DisplayValue")));
        }
    }
}
