// Part of the stand-in for the Intel WMI provider: ANS teams. IANet_TeamOfAdapters (checking and creating teams,
// members, mode and adapter priorities), IANet_TeamedMemberAdapter (members added and removed), the team's
// IANet_LogicalEthernetAdapter (deleting it removes the team and everything that belongs to it); the team
// settings are served in Settings.cs. Adapter priorities: AdapterFunction of a member is
// 0 no preference, 1 primary, 2 secondary; the team's PrimaryAdapter / SecondaryAdapter hold those adapters' names.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Management.Infrastructure;

namespace HostStubs.Provider.Methods
{
    internal static class Teams
    {
        public const uint NameInUse = 0x34000020;        // this stand-in's codes for the stop messages below
        public const uint AlreadyTeamed = 0x34000021;
        public const uint NoMembers = 0x34000022;
        public const uint UnknownMode = 0x34000023;
        public const uint ProfileNotSupported = 0x34000024;
        public const uint BadPriority = 0x34000025;

        private const string TeamClass = "IANet_TeamOfAdapters";
        private const string MemberClass = "IANet_TeamedMemberAdapter";
        private const uint Primary = 1, Secondary = 2;

        private static readonly string[] Modes = { "AdapterFaultTolerance", "AdaptiveLoadBalancing", "StaticLinkAggregation",
                                                   "IEEE802_3adDynamicLinkAggregation", "SwitchFaultTolerance", "VirtualMachineLoadBalancing" };
        // Link aggregation modes use every member at once: no primary or secondary adapter.
        private static readonly string[] AggregationModes = { "StaticLinkAggregation", "IEEE802_3adDynamicLinkAggregation" };
        // ePERFORMANCE_PROFILE ids (PerformanceProfile parameter) and the profile names the adapter settings carry.
        private static readonly string[] ProfileNames = { null, null, "StandardServer", "WebServer", "StorageServer",
                                                          "VirtualizationServer", "LowLatency", "StorageVirtualizationServer" };

        private static IEnumerable<StoredInstance> TeamsOf(MethodCall call) => call.Repo.InstancesOf(call.Namespace, TeamClass);

        private static IEnumerable<StoredInstance> Members(Repository repo, StoredInstance team)
            => repo.ReferencingInstances(team, MemberClass, "GroupComponent");

        private static StoredInstance TeamOf(Repository repo, StoredInstance adapter)
            => repo.ReferencingInstances(adapter, MemberClass, "PartComponent").Select(m => (StoredInstance)m["GroupComponent"]).FirstOrDefault();

        private static StoredInstance[] Adapters(MethodCall call, string name)
            => (StoredInstance[])call.Repo.ToStored(call.Namespace, call.In(name), CimType.ReferenceArray, name) ?? new StoredInstance[0];

        // ---------------------------------------------------------------- checks (stop messages)

        private static void CheckName(MethodCall call, string name, StoredInstance self)
        {
            if (string.IsNullOrWhiteSpace(name))
                call.Message(MethodCall.Stop, NameInUse, "A team needs a name.");
            else if (TeamsOf(call).Any(t => t != self && t.Text("TeamName").Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)))
                call.Message(MethodCall.Stop, NameInUse, $"The team name '{name}' is already in use.");
        }

        private static void CheckNewMembers(MethodCall call, StoredInstance[] adapters)
        {
            if (adapters.Length == 0)
                call.Message(MethodCall.Stop, NoMembers, "A team needs at least one adapter.");
            foreach (StoredInstance a in adapters)
            {
                StoredInstance team = TeamOf(call.Repo, a);
                if (team != null)
                    call.Message(MethodCall.Stop, AlreadyTeamed, $"The adapter '{a.Text("Name")}' is already a member of the team '{team.Text("TeamName")}'.");
            }
        }

        private static void CheckMode(MethodCall call, string mode)
        {
            if (!Modes.Contains(mode ?? "", StringComparer.OrdinalIgnoreCase))
                call.Message(MethodCall.Stop, UnknownMode, $"'{mode}' is not a team mode.");
        }

        // ---------------------------------------------------------------- new team

        [WmiMethod("IANet_TeamOfAdapters", "ValidateNewTeamMembersEx")]
        private static void ValidateNewTeamMembersEx(MethodCall call)
        {
            CheckNewMembers(call, Adapters(call, "NewAdapters"));
            CheckMode(call, call.InText("NewTeamMode"));
        }

        [WmiMethod("IANet_TeamOfAdapters", "ValidateTeamName")]
        private static void ValidateTeamName(MethodCall call) => CheckName(call, call.InText("TeamName"), call.Target);

        /// <summary>Each new member must have settings for the profile (ValidateSettingOnNewTeamEx runs on one of them).</summary>
        [WmiMethod("IANet_EthernetAdapter", "ValidateSettingOnNewTeamEx")]
        private static void ValidateSettingOnNewTeamEx(MethodCall call)
        {
            int id = Convert.ToInt32(call.In("PerformanceProfile") ?? 0);
            string profile = id >= 0 && id < ProfileNames.Length ? ProfileNames[id] : null;
            foreach (StoredInstance a in Adapters(call, "Adapters"))
                if (profile == null || !call.Repo.All(call.Namespace).Any(s => s.Text("ParentId") == a.Text("DeviceID") && (Profiles.Of(s) & Profiles.Bits[profile]) != 0))
                    call.Message(MethodCall.Stop, ProfileNotSupported, $"The adapter '{a.Text("Name")}' does not support the profile '{profile ?? id.ToString()}'.");
        }

        /// <summary>Makes the team, its members, its logical adapter, its settings (copies of the template="true"
        /// settings) and its VLAN service; TeamPath is the new team.</summary>
        [WmiMethod("IANet_TeamOfAdapters", "CreateTeam2Ex")]
        private static void CreateTeam2Ex(MethodCall call)
        {
            StoredInstance[] adapters = Adapters(call, "Adapters");
            string name = call.InText("TeamName"), mode = call.InText("TeamMode");
            CheckNewMembers(call, adapters);
            CheckMode(call, mode);
            CheckName(call, name, null);
            if (call.Stopped) return;

            Repository repo = call.Repo;
            string id = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
            StoredInstance team = New(call, TeamClass, ("Name", id), ("TeamName", name), ("Caption", name), ("TeamMode", mode));
            foreach (StoredInstance a in adapters)
                New(call, MemberClass, ("GroupComponent", team), ("PartComponent", a), ("AdapterFunction", 0u));
            StoredInstance logical = New(call, "IANet_LogicalEthernetAdapter", ("DeviceID", id), ("Name", name), ("Caption", name));

            foreach (StoredInstance template in repo.All(call.Namespace).Where(i => i.TagIsTrue("template") && i.Class.IsA("IANet_TeamSetting")).ToList())
            {
                var setting = new StoredInstance { Class = template.Class };
                foreach (var v in template.Values) setting[v.Key] = v.Value is Array a ? a.Clone() : v.Value;
                setting["ParentId"] = id;
                setting["Name"] = setting["TeamName"] = name;
                repo.Add(setting);
                if (setting.Text("Caption") == "PerformanceProfile" && call.In("PerformanceProfile") != null)
                    SettingRules.Store(setting, SettingRules.FromCurrent(setting, call.In("PerformanceProfile")));
            }

            StoredInstance service = New(call, "IANet_802dot1QVLANService", ("Name", "VLANService " + id), ("ParentId", id));
            New(call, "IANet_Device802dot1QVLANService", ("Antecedent", logical), ("Dependent", service));
            call.Out("TeamPath", repo.ToClient(team), CimType.Reference);
        }

        private static StoredInstance New(MethodCall call, string className, params (string name, object value)[] values)
        {
            var si = new StoredInstance { Class = call.Repo.GetClass(call.Namespace, className) };
            foreach (var (name, value) in values) si[name] = value;
            call.Repo.Add(si);
            return si;
        }

        // ---------------------------------------------------------------- existing team

        [WmiMethod("IANet_TeamOfAdapters", "ValidateAddAdaptersEx")]
        private static void ValidateAddAdaptersEx(MethodCall call) => CheckNewMembers(call, Adapters(call, "Adapters"));

        [WmiMethod("IANet_TeamOfAdapters", "ValidateTeamModeEx")]
        private static void ValidateTeamModeEx(MethodCall call)
        {
            string mode = call.InText("TeamMode");
            CheckMode(call, mode);
            if (AggregationModes.Contains(mode, StringComparer.OrdinalIgnoreCase) && (call.Target["PrimaryAdapter"] != null || call.Target["SecondaryAdapter"] != null))
                call.Message(MethodCall.Stop, BadPriority, $"The mode {mode} uses no primary or secondary adapter; remove them from the team first.");
        }

        [WmiMethod("IANet_TeamOfAdapters", "ValidateRemoveTeam")]
        private static void ValidateRemoveTeam(MethodCall call)
        {
            // Nothing stops a team from being removed.
        }

        /// <summary>The two adapters are the team's whole priority setting (null: none); SetValuesOnNoError 0 only checks.</summary>
        [WmiMethod("IANet_TeamOfAdapters", "ValidateAndSetAdapterPriority")]
        private static void ValidateAndSetAdapterPriority(MethodCall call)
        {
            StoredInstance team = call.Target;
            StoredInstance primary = call.InRef("PrimaryAdapter"), secondary = call.InRef("SecondaryAdapter");
            List<StoredInstance> members = Members(call.Repo, team).ToList();
            foreach (StoredInstance a in new[] { primary, secondary }.Where(a => a != null))
                if (!members.Any(m => m["PartComponent"] == a))
                    call.Message(MethodCall.Stop, BadPriority, $"The adapter '{a.Text("Name")}' is not a member of the team '{team.Text("TeamName")}'.");
            if (primary != null && primary == secondary)
                call.Message(MethodCall.Stop, BadPriority, "The primary and the secondary adapter must be different adapters.");
            if (secondary != null && primary == null)
                call.Message(MethodCall.Stop, BadPriority, "A team can have a secondary adapter only together with a primary adapter.");
            if ((primary != null || secondary != null) && AggregationModes.Contains(team.Text("TeamMode"), StringComparer.OrdinalIgnoreCase))
                call.Message(MethodCall.Stop, BadPriority, $"The mode {team.Text("TeamMode")} uses no primary or secondary adapter.");
            if (call.Stopped || Convert.ToUInt32(call.In("SetValuesOnNoError") ?? 0u) == 0) return;

            foreach (StoredInstance m in members)
                m["AdapterFunction"] = m["PartComponent"] == primary ? Primary : m["PartComponent"] == secondary ? Secondary : 0u;
            SyncPriorities(call.Repo, team);
        }

        private static void SyncPriorities(Repository repo, StoredInstance team)
        {
            List<StoredInstance> members = Members(repo, team).ToList();
            foreach (var (property, function) in new[] { ("PrimaryAdapter", Primary), ("SecondaryAdapter", Secondary) })
                team[property] = members.Where(m => Convert.ToUInt32(m["AdapterFunction"] ?? 0u) == function)
                                        .Select(m => ((StoredInstance)m["PartComponent"])["Name"]).FirstOrDefault();
        }

        /// <summary>Put of a team: a new Caption renames the team (and what carries its name); a new TeamMode is stored.</summary>
        [WmiIntrinsic("IANet_TeamOfAdapters", Intrinsic.Modify)]
        private static void ModifyTeam(IntrinsicCall call)
        {
            StoredInstance team = call.Stored;
            string caption = CimValues.Text(call.Client.CimInstanceProperties["Caption"]?.Value);
            string mode = CimValues.Text(call.Client.CimInstanceProperties["TeamMode"]?.Value);
            if (caption != "" && caption != team.Text("Caption"))
            {
                team["TeamName"] = team["Caption"] = caption;
                foreach (StoredInstance i in call.Repo.All(call.Namespace).Where(i => i.Text("ParentId") == team.Text("Name") && i.Class.IsA("IANet_TeamSetting")))
                    i["Name"] = i["TeamName"] = caption;
                foreach (StoredInstance i in call.Repo.All(call.Namespace).Where(i => i.Text("DeviceID") == team.Text("Name")))
                    i["Name"] = i["Caption"] = caption;
            }
            if (mode != "") team["TeamMode"] = mode;
        }

        /// <summary>Put of a member: its AdapterFunction (priority) changes, and with it the team's priority adapters.</summary>
        [WmiIntrinsic("IANet_TeamedMemberAdapter", Intrinsic.Modify)]
        private static void ModifyMember(IntrinsicCall call)
        {
            call.Repo.StoreNonKeyProperties(call.Stored, call.Client);
            SyncPriorities(call.Repo, (StoredInstance)call.Stored["GroupComponent"]);
        }

        /// <summary>Removing a member: the last one cannot go (the team is removed instead).</summary>
        [WmiIntrinsic("IANet_TeamedMemberAdapter", Intrinsic.Delete)]
        private static void DeleteMember(IntrinsicCall call)
        {
            var team = (StoredInstance)call.Stored["GroupComponent"];
            if (Members(call.Repo, team).Count() == 1)
                throw new CimException($"The adapter is the last member of the team '{team.Text("TeamName")}'; remove the team instead.");
            call.Stored["AdapterFunction"] = 0u;
            SyncPriorities(call.Repo, team);
        }

        /// <summary>Deleting a team's logical adapter removes the team (with its member associations) and every
        /// instance whose ParentId is the team's id (settings, VLAN service, VLANs), and so on down their children.</summary>
        [WmiIntrinsic("IANet_LogicalEthernetAdapter", Intrinsic.Delete)]
        private static void DeleteLogicalAdapter(IntrinsicCall call)
        {
            Repository repo = call.Repo;
            string id = call.Stored.Text("DeviceID");
            foreach (StoredInstance team in repo.InstancesOf(call.Namespace, TeamClass).Where(t => t.Text("Name") == id).ToList())
                repo.Remove(team);
            var parents = new Queue<string>(new[] { id });
            while (parents.Count > 0)
            {
                string parent = parents.Dequeue();
                foreach (StoredInstance child in repo.All(call.Namespace).Where(i => i.Class.Prop("ParentId") != null && i.Text("ParentId") == parent).ToList())
                {
                    repo.Remove(child);
                    if (child.Text("Name") != "" && child.Text("Name") != parent) parents.Enqueue(child.Text("Name"));
                }
            }
        }
    }
}
