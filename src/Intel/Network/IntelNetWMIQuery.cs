/*
 * Wraps the provider's WMI classes for the Intel.Network cmdlets: it turns names or piped
 * instances into adapter, team, parent and VLAN objects, and it packs cmdlet arguments into the
 * provider's method parameters. The lookup methods share one input order: names first, then
 * instances, then a default such as every present adapter or team. Names that match nothing and
 * instances of the wrong class go into a caller-owned InvalidObjects list. Validate* calls are
 * meant to run before the matching create, set or remove, and most of those send the same
 * parameters the real change would use.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;

namespace Intel.Network
{
    /// <summary>
    /// WMI query helper of the Intel.Network cmdlets.  Does its WMI work through the
    /// Intel.PowerShell.Network query class; objects that are not found are handed back
    /// in a list for the cmdlet to report.
    /// </summary>
    public class IntelNetWMIQuery : Intel.PowerShell.Network.IntelNetWMIQuery
    {
        #region Constructor
        /// <summary>
        /// The namespace defaults to the Intel provider's; NativeAPIs passes root\CIMV2 instead to
        /// reach Win32_OperatingSystem.
        /// </summary>
        public IntelNetWMIQuery(string NameSpaceString = "root\\intelncs2") : base(NameSpaceString)
        {
        }
        #endregion

        #region Adapter
        /// <summary>
        /// The first non-null source wins: names, then AdapterArray, then every present adapter
        /// when both are null. InvalidObjects must be non-null for the array branch, which adds to
        /// it whatever bLimitError is, and for the name branch when bLimitError is false.
        /// </summary>
        public List<CimInstance> GetAdapterObjects(bool bLimitError, List<object> InvalidObjects, string[] szAdapterNameArray = null, CimInstance[] AdapterArray = null)
        {
            List<CimInstance> Out = new List<CimInstance>();

            if (szAdapterNameArray != null)
            {
                foreach (string AdapterName in szAdapterNameArray)
                {
                    // A "like" match lets one name select several adapters, and each name is tried
                    // on both Name and OriginalDisplayName. There is no de-duplication, so an
                    // adapter matched by two names appears twice in Out.
                    string where = WQLWhereFormat(new string[] { "Name", "OriginalDisplayName" }, new string[] { AdapterName, AdapterName }, new string[] { "like", "like" }, new string[] { "OR" });

                    CimInstance[] result = GetPresentAdapters(where, null);
                    // With bLimitError set, an unmatched name is dropped silently. GetParentObject
                    // relies on this when it passes a null list.
                    if (!bLimitError && result.Length == 0)
                    {
                        InvalidObjects.Add(AdapterName);
                    }
                    Out.AddRange(result);
                }
            }
            else if (AdapterArray != null)
            {
                foreach (CimInstance Adapter in AdapterArray)
                {
                    // An instance of another class is reported, not refreshed. The valid ones are
                    // re-read through GetUpdatedObject, so the caller gets current property
                    // values.
                    if (!CommonCode.ValidateClass(Adapter, "IANet_PhysicalEthernetAdapter"))
                    {
                        InvalidObjects.Add(Adapter);
                        continue;
                    }
                    Out.Add(GetUpdatedObject(Adapter));
                }
            }
            else
            {
                Out.AddRange(GetPresentAdapters(null, null));
            }
            return Out;
        }

        /// <summary>
        /// Single-object form of GetAdapterObjects. It returns null when neither a name nor an
        /// instance is given, and also when the lookup fails while bLimitError is set; otherwise a
        /// failure throws. InvalidObject is not read here.
        /// </summary>
        public CimInstance GetAdapterObject(bool bLimitError, object InvalidObject, string szAdapterName = null, CimInstance InputAdapter = null)
        {
            CimInstance Return = null;

            if (szAdapterName != null)
            {
                // Unlike the list form, this uses "=", so the name must match Name or
                // OriginalDisplayName exactly; if several match, First picks one.
                string where = WQLWhereFormat(new string[] { "Name", "OriginalDisplayName" }, new string[] { szAdapterName, szAdapterName }, new string[] { "=", "=" }, new string[] { "OR" });

                Return = CommonCode.First(GetPresentAdapters(where, null));

                if (!bLimitError && Return == null)
                {
                    throw new Exception(OutputMessages.FailedToFindAdapter);
                }
            }
            else if (InputAdapter != null)
            {
                if (CommonCode.ValidateClass(InputAdapter, "IANet_PhysicalEthernetAdapter"))
                {
                    Return = GetUpdatedObject(InputAdapter);
                }
                else if (!bLimitError)
                {
                    throw new Exception(string.Format(OutputMessages.InvalidObject, "Adapter"));
                }
            }
            return Return;
        }

        /// <summary>
        /// The adapter's warning-state bits (Constants ADAPTER_WARN_*), only those of the given filter
        /// (Constants NCS_WMI_FILTER_*), from the service's GetAdapterWarnings method.
        /// </summary>
        public ulong GetAdapterWarnings(CimInstance Adapter, int Filter)
        {
            // The method belongs to the NetService instance, not to the adapter. The adapter is
            // named by its DeviceID string.
            CimInstance NetService = CommonCode.First(WQLSelectQuery("IANet_NetService"));

            CimMethodParametersCollection MethodParams = new CimMethodParametersCollection();
            MethodParams.Add(CimMethodParameter.Create("Adapter", Adapter.CimInstanceProperties["DeviceID"].Value.ToString(), CimFlags.In));
            // The provider takes Filter as uint, so a negative int wraps; for example -1 becomes
            // 4294967295.
            MethodParams.Add(CimMethodParameter.Create("Filter", (uint)Filter, CimFlags.In));

            CimMethodResult Result = InvokeMethod(NetService, "GetAdapterWarnings", MethodParams);
            return Convert.ToUInt64(Result.OutParameters["Warnings"].Value);
        }

        /// <summary>
        /// One row per VMQ virtual port, from the VMQ_* statistics among the adapter's settings.
        /// </summary>
        public List<VirtualizationStats> GetVMQvPorts(CimInstance[] AdapterSettings)
        {
            // VMQ rows start at index 0 and carry real CPU IDs from VMQ_CPUID. The Type label is
            // "VMQ".
            return GetvPorts(AdapterSettings, "VMQ", "VMQ", 0, GetSettingValues(AdapterSettings, "VMQ_CPUID"));
        }

        /// <summary>
        /// One row per SR-IOV virtual port (the first entry, the physical function, left out), from the SRIOV_*
        /// statistics among the adapter's settings.
        /// </summary>
        public List<VirtualizationStats> GetSRIOVvPorts(CimInstance[] AdapterSettings)
        {
            // Index 0 is skipped and no CPU IDs are passed, so every row reports "VCPU".
            return GetvPorts(AdapterSettings, "SRIOV", "SR-IOV", 1, null);
        }

        /// <summary>
        /// Rows from the settings Prefix_QueueID, Prefix_RxPackets and Prefix_TxPackets (parallel arrays, one entry per
        /// virtual port) from index FirstPort on; CPUIDs null means virtual CPUs. The settings' Name is the adapter's.
        /// </summary>
        private static List<VirtualizationStats> GetvPorts(CimInstance[] AdapterSettings, string Prefix, string Type, int FirstPort, string[] CPUIDs)
        {
            List<VirtualizationStats> Out = new List<VirtualizationStats>();

            // All lists are indexed by the same i. RxPackets, TxPackets and, when given, CPUIDs
            // must be at least as long as QueueIDs. QueueIDs alone sets the row count.
            string[] QueueIDs = GetSettingValues(AdapterSettings, Prefix + "_QueueID");
            string[] RxPackets = GetSettingValues(AdapterSettings, Prefix + "_RxPackets");
            string[] TxPackets = GetSettingValues(AdapterSettings, Prefix + "_TxPackets");
            CimInstance AnySetting = CommonCode.First(AdapterSettings);

            // Worked case for SR-IOV: QueueIDs {"0","3","5"} with FirstPort 1 gives two rows, for
            // queue IDs "3" and "5".
            for (int i = FirstPort; i < QueueIDs.Length; i++)
            {
                VirtualizationStats Stats = new VirtualizationStats();

                Stats.AdapterName = AnySetting.CimInstanceProperties["Name"].Value;
                Stats.VportID = QueueIDs[i];
                // Queue ID "0" is shown as the default queue (OutputMessages.Default), not as a
                // VMQ or SR-IOV port. It can only appear in VMQ output, since SR-IOV starts past
                // index 0.
                Stats.Type = QueueIDs[i].Equals("0") ? OutputMessages.Default : Type;
                Stats.CPUID = CPUIDs == null ? "VCPU" : CPUIDs[i];
                Stats.RxPackets = RxPackets[i];
                Stats.TxPackets = TxPackets[i];

                Out.Add(Stats);
            }
            return Out;
        }

        /// <summary>CurrentValues of the setting with this Caption (empty when there is none).</summary>
        private static string[] GetSettingValues(CimInstance[] AdapterSettings, string Caption)
        {
            CimInstance Setting = CommonCode.First(CommonCode.GetObjectsByPropertyNameAndValue(AdapterSettings, "Caption", Caption));
            // Both a missing setting and a null CurrentValues end up as an empty array. Callers
            // can therefore loop over the result without a null check; an empty QueueIDs gives no
            // rows.
            return (Setting == null ? null : (string[])Setting.CimInstanceProperties["CurrentValues"].Value) ?? new string[0];
        }

        /// <summary>
        /// The diagnostic tests associated with the adapter, those of the category given (TestCategoryId), or all of
        /// them for 10 (All).
        /// </summary>
        public List<CimInstance> GetDiagnosticTests(CimInstance Adapter, int TestCategory)
        {
            List<CimInstance> Tests = new List<CimInstance>();

            // Only tests associated with this adapter are considered; the category filter runs on
            // the client.
            foreach (CimInstance Test in AssociationQuery(Adapter, "IANET_DIAGTEST"))
            {
                // Both sides are compared as strings. A test whose TestCategoryId is 3 is kept for
                // TestCategory 3 and, like every test, for 10.
                if (TestCategory == 10 || Test.CimInstanceProperties["TestCategoryId"].Value.ToString().Equals(TestCategory.ToString()))
                {
                    Tests.Add(Test);
                }
            }
            return Tests;
        }

        /// <summary>
        /// Runs the test on the adapter and returns its results.
        /// </summary>
        public CimInstance[] RunDiagnosticTest(CimInstance Adapter, CimInstance DiagTest)
        {
            CimMethodParametersCollection MethodParams = new CimMethodParametersCollection();
            // The adapter travels as a reference, so the test runs against that instance.
            MethodParams.Add(CimMethodParameter.Create("SystemElement", Adapter, CimType.Reference, CimFlags.In));

            // The results are queried only after RunTest has returned. They are selected by the
            // test's Name, not by the adapter, so every result row with that DiagnosticName comes
            // back.
            InvokeMethod(DiagTest, "RunTest", MethodParams);

            string where = WQLWhereFormat(new string[] { "DiagnosticName" }, new string[] { DiagTest.CimInstanceProperties["Name"].Value.ToString() }, new string[] { "=" });
            CimInstance[] Results = WQLSelectQuery("IANET_DIAGRESULT", where);

            foreach (CimInstance Result in Results)
            {
                // Remove carriage returns, not just new lines
                string ExtendedResult = (string)Result.CimInstanceProperties["ExtendedResult"].Value;
                if (ExtendedResult != null)
                {
                    // The edit changes only the returned instances' local ExtendedResult; nothing
                    // is written back to the provider here.
                    Result.CimInstanceProperties["ExtendedResult"].Value = ExtendedResult.Replace("\\n", "");
                }
            }
            return Results;
        }

        /// <summary>
        /// Makes the adapter identify itself (LED blinking) for Seconds seconds; 0 stops it.
        /// </summary>
        public void BlinkLED(CimInstance Adapter, ushort Seconds)
        {
            CimMethodParametersCollection MethodParams = new CimMethodParametersCollection();
            // Seconds is a ushort, so the longest blink that can be asked for is 65535 seconds.
            MethodParams.Add(CimMethodParameter.Create("nSeconds", Seconds, CimFlags.In));

            InvokeMethod(Adapter, "IdentifyAdapter", MethodParams);
        }
        #endregion

        #region Teams
        /// <summary>
        /// The first non-null source wins: names, then MemberAdapter, then TeamObjArray, then every
        /// team. As with adapters, InvalidObjects must be non-null for the instance branches
        /// whatever bLimitError is.
        /// </summary>
        public List<CimInstance> GetTeamObjects(bool bLimitError, List<object> InvalidObjects, string[] szTeamNameArray = null, CimInstance[] TeamObjArray = null, CimInstance MemberAdapter = null)
        {
            List<CimInstance> Out = new List<CimInstance>();

            if (szTeamNameArray != null)
            {
                foreach (string TeamName in szTeamNameArray)
                {
                    // Each name is tried on both TeamName and Team with a like comparison. Names
                    // that match overlapping teams add duplicates.
                    string where = WQLWhereFormat(new string[] { "TeamName", "Team" }, new string[] { TeamName, TeamName }, new string[] { "like", "Like" }, new string[] { "OR" });

                    CimInstance[] result = WQLSelectQuery("IANet_TeamofAdapters", where);
                    if (!bLimitError && result.Length == 0)
                    {
                        InvalidObjects.Add(TeamName);
                    }
                    Out.AddRange(result);
                }
            }
            else if (MemberAdapter != null)
            {
                if (!CommonCode.ValidateClass(MemberAdapter, "IANet_PhysicalEthernetAdapter"))
                {
                    InvalidObjects.Add(MemberAdapter);
                    // A MemberAdapter of the wrong class ends the call at once with an empty list.
                    return Out;
                }

                // The membership association links the adapter to its team. Its GroupComponent is
                // the team, re-read so the caller sees current values. An adapter in no team gives
                // an empty list and nothing in InvalidObjects.
                CimInstance Member = CommonCode.First(ReferencesQuery(MemberAdapter, "IANet_TeamedMemberAdapter"));
                if (Member != null)
                {
                    Out.Add(GetUpdatedObject((CimInstance)Member.CimInstanceProperties["GroupComponent"].Value));
                }
            }
            else if (TeamObjArray != null)
            {
                foreach (CimInstance Team in TeamObjArray)
                {
                    if (!CommonCode.ValidateClass(Team, "IANet_TeamofAdapters"))
                    {
                        InvalidObjects.Add(Team);
                        continue;
                    }
                    // Valid team instances are passed on as given, without the GetUpdatedObject
                    // refresh that adapters receive.
                    Out.Add(Team);
                }
            }
            else
            {
                Out.AddRange(WQLSelectQuery("IANet_TeamofAdapters"));
            }
            return Out;
        }

        public CimMethodResult ValidateMembersAndModeOnNewTeam(CimInstance[] Adapters, string TeamMode)
        {
            CimMethodParametersCollection Params = new CimMethodParametersCollection();
            Params.Add(CimMethodParameter.Create("NewAdapters", Adapters, CimType.ReferenceArray, CimFlags.In));
            Params.Add(CimMethodParameter.Create("NewTeamMode", TeamMode, CimFlags.In));
            // Called on the class rather than an instance, since the team does not exist yet. It
            // is meant to run before CreateTeam with the same adapters and mode.
            return InvokeMethod("IANet_TeamOfAdapters", "ValidateNewTeamMembersEx", Params, -1);
        }

        public CimMethodResult ValidateNewTeamName(string TeamName)
        {
            CimMethodParametersCollection Params = new CimMethodParametersCollection();
            Params.Add(CimMethodParameter.Create("TeamName", TeamName, CimFlags.In));
            return InvokeMethod("IANet_TeamOfAdapters", "ValidateTeamName", Params, -1);
        }

        public CimMethodResult ValidateTeamProfile(CimInstance[] Adapters, uint Profile)
        {
            CimMethodParametersCollection Params = new CimMethodParametersCollection();
            Params.Add(CimMethodParameter.Create("Adapters", Adapters, CimType.ReferenceArray, CimFlags.In));
            Params.Add(CimMethodParameter.Create("PerformanceProfile", Profile, CimFlags.In));
            // The method is invoked on the first adapter of the set. An empty Adapters array
            // leaves First with nothing to invoke on.
            return InvokeMethod(CommonCode.First(Adapters), "ValidateSettingOnNewTeamEx", Params, -1);
        }

        public CimInstance CreateTeam(CimInstance[] Adapters, string TeamMode, string TeamName, uint Profile)
        {
            CimMethodParametersCollection Params = new CimMethodParametersCollection();
            Params.Add(CimMethodParameter.Create("Adapters", Adapters, CimType.ReferenceArray, CimFlags.In));
            Params.Add(CimMethodParameter.Create("TeamMode", TeamMode, CimFlags.In));
            Params.Add(CimMethodParameter.Create("TeamName", TeamName, CimFlags.In));
            // A Profile of 0 leaves PerformanceProfile out, so the provider applies its own
            // choice.
            if (Profile != 0)
            {
                Params.Add(CimMethodParameter.Create("PerformanceProfile", Profile, CimFlags.In));
            }
            CimMethodResult Result = InvokeMethod("IANet_TeamOfAdapters", "CreateTeam2Ex", Params, -1);
            // TeamPath identifies the new team; it is re-read to return a full instance.
            return GetUpdatedObject((CimInstance)Result.OutParameters["TeamPath"].Value);
        }

        public CimMethodResult ValidateRemoveTeam(CimInstance Team)
        {
            // The validation takes no parameters. Run it before RemoveTeam so the provider can
            // object first.
            return InvokeMethod(Team, "ValidateRemoveTeam", null, -1);
        }

        public void RemoveTeam(CimInstance Team)
        {
            // The team goes with its logical adapter
            RemoveObject(GetTeamLogicalAdapter(Team));
        }

        private CimInstance GetTeamLogicalAdapter(CimInstance Team)
        {
            // A team's logical adapter is the IANet_LogicalEthernetAdapter whose DeviceID equals
            // the team's Name. GetCreateVLANObject uses the same link.
            string where = WQLWhereFormat(new string[] { "DeviceID" }, new string[] { Team.CimInstanceProperties["Name"].Value.ToString() }, new string[] { "=" }, null);
            return CommonCode.First(WQLSelectQuery("IANet_LogicalEthernetAdapter", where));
        }

        public CimInstance[] GetTeamSettings(CimInstance Team, string RegistryKeyword, string DisplayName)
        {
            string TeamId = Team.CimInstanceProperties["Name"].Value.ToString();
            string where;
            // RegistryKeyword takes precedence over DisplayName, and with neither every setting of
            // the team is returned. Every branch excludes settings whose ExposeLevel is
            // HIDDEN_SETTING.
            if (RegistryKeyword != null)
            {
                where = WQLWhereFormat(new string[] { "ParentId", "RegistryKeyword", "ExposeLevel" }, new string[] { TeamId, RegistryKeyword, Constants.HIDDEN_SETTING.ToString() }, new string[] { "=", "=", "!=" }, new string[] { "AND", "AND" });
            }
            else if (DisplayName != null)
            {
                where = WQLWhereFormat(new string[] { "ParentId", "DisplayName", "ExposeLevel" }, new string[] { TeamId, DisplayName, Constants.HIDDEN_SETTING.ToString() }, new string[] { "=", "=", "!=" }, new string[] { "AND", "AND" });
            }
            else
            {
                where = WQLWhereFormat(new string[] { "ParentId", "ExposeLevel" }, new string[] { TeamId, Constants.HIDDEN_SETTING.ToString() }, new string[] { "=", "!=" }, new string[] { "AND" });
            }
            return WQLSelectQuery("IANet_TeamSetting", where, -1);
        }

        public CimMethodResult ValidateTeamSetting(CimInstance Setting, bool bCurrentValue, bool bSetOnNoError)
        {
            // The new value is already on the setting; VALIDATE_ONLY only validates it
            string szValueProperty = CommonCode.ValidateClass(Setting, "IANet_TeamSettingMultiString") ? "CurrentValues" : "CurrentValue";
            CimMethodParametersCollection Params = new CimMethodParametersCollection();
            Params.Add(CimMethodParameter.Create("CurrentValue", Setting.CimInstanceProperties[szValueProperty].Value, CimFlags.In));
            Params.Add(CimMethodParameter.Create("DisplayValue", Setting.CimInstanceProperties["DisplayValue"].Value, CimFlags.In));
            // The same call checks or applies the value. bSetOnNoError picks SET_IGNORE_WARNINGS,
            // which writes the value, over VALIDATE_ONLY.
            Params.Add(CimMethodParameter.Create("SetValuesOnNoError", bSetOnNoError ? Constants.SET_IGNORE_WARNINGS : Constants.VALIDATE_ONLY, CimFlags.In));
            return InvokeMethod(Setting, "ValidateAndSetSetting", Params);
        }

        public CimMethodResult ValidateAddTeamMembers(CimInstance Team, CimInstance[] Adapters)
        {
            CimMethodParametersCollection Params = new CimMethodParametersCollection();
            Params.Add(CimMethodParameter.Create("Adapters", Adapters, CimType.ReferenceArray, CimFlags.In));
            // The team's current TeamMode is sent, so the new members are checked against the mode
            // the team already has.
            Params.Add(CimMethodParameter.Create("TeamMode", Team.CimInstanceProperties["TeamMode"].Value, CimFlags.In));
            return InvokeMethod(Team, "ValidateAddAdaptersEx", Params);
        }

        public CimInstance CreateTeamMember(CimInstance Team, CimInstance Adapter)
        {
            // Membership is created as an association instance, built from the class definition
            // with the team and adapter as its two ends.
            CimInstance Member = GetClassDefObj("IANet_TeamedMemberAdapter");
            Member.CimInstanceProperties["GroupComponent"].Value = Team;
            Member.CimInstanceProperties["PartComponent"].Value = Adapter;
            CreateObject(Member);
            // The team is re-read after the change so its returned properties include the new
            // member.
            return GetUpdatedObject(Team);
        }

        public CimInstance RemoveTeamMember(CimInstance Adapter)
        {
            CimInstance[] References = ReferencesQuery(Adapter, "IANet_TeamedMemberAdapter");
            // Zero memberships, or more than one, return null and remove nothing.
            if (References.Length != 1)
            {
                return null;
            }
            CimInstance Removal = CommonCode.First(References);
            RemoveObject(Removal);
            // GroupComponent is read from the local copy of the removed association. The refreshed
            // team it names is returned.
            return GetUpdatedObject((CimInstance)Removal.CimInstanceProperties["GroupComponent"].Value);
        }

        public CimMethodResult ValidateNewTeamMode(CimInstance Team, string TeamMode)
        {
            CimMethodParametersCollection Params = new CimMethodParametersCollection();
            Params.Add(CimMethodParameter.Create("TeamMode", TeamMode, CimFlags.In));
            return InvokeMethod(Team, "ValidateTeamModeEx", Params);
        }

        public CimMethodResult ValidateTeamPrimaries(CimInstance Team, CimInstance Primary, CimInstance Secondary)
        {
            // Same call as SetTeamPrimaries, only in VALIDATE_ONLY mode, so both can take the same
            // arguments.
            return SetAdapterPriority(Team, Primary, Secondary, Constants.VALIDATE_ONLY);
        }

        public void SetTeamPrimaries(CimInstance Team, CimInstance Primary, CimInstance Secondary)
        {
            SetAdapterPriority(Team, Primary, Secondary, Constants.SET_IGNORE_WARNINGS);
        }

        public CimMethodResult ValidateRemovePriority(CimInstance Team, bool bRemovePrimary, bool bRemoveSecondary)
        {
            // Validate the priorities the team keeps: null for each one removed, the current adapter for each one kept
            return SetAdapterPriority(Team, bRemovePrimary ? null : GetPriorityAdapter(Team, "PrimaryAdapter"),
                                      bRemoveSecondary ? null : GetPriorityAdapter(Team, "SecondaryAdapter"), Constants.VALIDATE_ONLY);
        }

        /* VALIDATE_ONLY only validates, SET_IGNORE_WARNINGS sets the priorities. */
        private CimMethodResult SetAdapterPriority(CimInstance Team, CimInstance Primary, CimInstance Secondary, UInt32 SetValuesOnNoError)
        {
            CimMethodParametersCollection Params = new CimMethodParametersCollection();
            // A null Primary or Secondary is sent as a null reference. ValidateRemovePriority uses
            // that to mean no adapter in that role.
            Params.Add(CimMethodParameter.Create("PrimaryAdapter", Primary, CimType.Reference, CimFlags.In));
            Params.Add(CimMethodParameter.Create("SecondaryAdapter", Secondary, CimType.Reference, CimFlags.In));
            Params.Add(CimMethodParameter.Create("SetValuesOnNoError", SetValuesOnNoError, CimFlags.In));
            return InvokeMethod(Team, "ValidateAndSetAdapterPriority", Params);
        }

        /* The adapter the team's PrimaryAdapter or SecondaryAdapter names, null when there is none. */
        private CimInstance GetPriorityAdapter(CimInstance Team, string Priority)
        {
            // The property holds the adapter's Name. That Name is matched exactly against the
            // physical adapters.
            object Current = Team.CimInstanceProperties[Priority].Value;
            if (Current == null)
            {
                return null;
            }
            string where = WQLWhereFormat(new string[] { "Name" }, new string[] { Current.ToString() }, new string[] { "=" }, null);
            return CommonCode.First(WQLSelectQuery("IANet_PhysicalEthernetAdapter", where, -1));
        }

        public void RemovePriority(CimInstance Adapter)
        {
            // AdapterFunction 0: no preferred priority
            CimInstance Member = CommonCode.First(ReferencesQuery(Adapter, "IANet_TeamedMemberAdapter"));
            // Setting AdapterFunction on the adapter's team-membership association and writing it
            // back with SetObject clears the role. The adapter must be in a team, since the first
            // membership found is used directly.
            Member.CimInstanceProperties["AdapterFunction"].Value = (UInt32)0;
            SetObject(Member);
        }
        #endregion

        #region Parent
        /// <summary>
        /// Each name is matched against both adapters and teams, and one name can return one of
        /// each. Unlike the other lookups, with neither input given the result is an empty list,
        /// not every object.
        /// </summary>
        public List<CimInstance> GetParentObject(bool bLimitErrors, List<object> InvalidObjects, string[] szParentNameArray = null, CimInstance[] ParentArray = null)
        {
            List<CimInstance> Out = new List<CimInstance>();

            if (szParentNameArray != null)
            {
                foreach (string ParentName in szParentNameArray)
                {
                    // bLimitError true and a null list are passed, so the inner lookups never
                    // report anything. A name is reported here only when it matches neither
                    // adapters nor teams.
                    List<CimInstance> Adapters = GetAdapterObjects(true, null, new string[] { ParentName });
                    List<CimInstance> Teams = GetTeamObjects(true, null, new string[] { ParentName });

                    if (!bLimitErrors && Adapters.Count == 0 && Teams.Count == 0)
                    {
                        InvalidObjects.Add(ParentName);
                    }
                    Out.AddRange(Adapters);
                    Out.AddRange(Teams);
                }
            }
            else if (ParentArray != null)
            {
                foreach (CimInstance Parent in ParentArray)
                {
                    if (!CommonCode.ValidateClass(Parent, "IANet_PhysicalEthernetAdapter") &&
                        !CommonCode.ValidateClass(Parent, "IANet_TeamofAdapters"))
                    {
                        InvalidObjects.Add(Parent);
                        continue;
                    }
                    // Valid parents are passed on without being refreshed.
                    Out.Add(Parent);
                }
            }
            return Out;
        }
        #endregion

        #region VLAN
        public CimInstance GetCreateVLANObject(CimInstance Parent)
        {
            CimInstance VlanParent = Parent;

            // A team holds its VLAN service on its logical adapter, not on the team instance, so
            // the team is swapped for that adapter before the association query.
            if (CommonCode.ValidateClass(Parent, "IANet_TeamOfAdapters"))
            {
                VlanParent = GetTeamLogicalAdapter(Parent);
            }
            return CommonCode.First(AssociationQuery(VlanParent, "IANet_802dot1QVLANService"));
        }

        public CimMethodResult ValidateCreateVLAN(CimInstance VlanService, CimInstance Parent, string VLANNumbers, string VLANName)
        {
            CimMethodParametersCollection Params = new CimMethodParametersCollection();
            Params.Add(CimMethodParameter.Create("VLANNumbers", VLANNumbers, CimFlags.In));
            Params.Add(CimMethodParameter.Create("Name", VLANName, CimFlags.In));

            /* A team's VLANs are validated by its VLAN service, an adapter's by the adapter itself. */
            CimInstance Target = CommonCode.ValidateClass(Parent, "IANet_TeamOfAdapters") ? VlanService : Parent;
            return InvokeMethod(Target, "ValidateCreateVLAN", Params);
        }

        /* CreateMultipleVLANs takes only the numbers; the VLANs are named as ValidateCreateVLAN was told. */
        public CimInstance[] CreateVLANs(CimInstance VlanService, string VLANNumbers, string VLANName)
        {
            CimMethodParametersCollection Params = new CimMethodParametersCollection();
            Params.Add(CimMethodParameter.Create("VLANNumbers", VLANNumbers, CimFlags.In));

            CimMethodResult Result = InvokeMethod(VlanService, "CreateMultipleVLANs", Params);

            List<CimInstance> Out = new List<CimInstance>();
            // The provider returns one path per created VLAN. Each is re-read so the caller gets
            // full instances, in the provider's order.
            foreach (CimInstance Vlan in (CimInstance[])Result.OutParameters["VLANpath"].Value)
            {
                Out.Add(GetUpdatedObject(Vlan));
            }
            return Out.ToArray();
        }

        public CimInstance[] GetVlanSettings(CimInstance Vlan)
        {
            // Only the *JumboPacket setting of the VLAN is returned, and only if it is not hidden.
            // The VLAN is linked to it through ParentId matching the VLAN's Name.
            string where = WQLWhereFormat(new string[] { "ParentId", "Caption", "ExposeLevel" },
                                          new string[] { Vlan.CimInstanceProperties["Name"].Value.ToString(), "*JumboPacket", Constants.HIDDEN_SETTING.ToString() },
                                          new string[] { "=", "=", "!=" },
                                          new string[] { "AND", "AND" });
            return WQLSelectQuery("IANet_VLANSettingEnum", where);
        }

        public CimMethodResult ValidateVlanSetting(CimInstance Setting, bool bCurrentValue)
        {
            // The setting's owning VLAN is found by Name equal to the setting's ParentID; the
            // method runs on that VLAN.
            string where = WQLWhereFormat(new string[] { "Name" }, new string[] { Setting.CimInstanceProperties["ParentID"].Value.ToString() }, new string[] { "=" }, null);
            CimInstance Vlan = CommonCode.First(WQLSelectQuery("IANet_VLAN", where));

            CimMethodParametersCollection Params = new CimMethodParametersCollection();
            Params.Add(CimMethodParameter.Create("SettingName", Setting.CimInstanceProperties["Caption"].Value.ToString(), CimFlags.In));

            if (bCurrentValue)
            {
                // The current value is converted to Int64 and stored back on the setting, so the
                // number checked and the number later written have the same type. A string "9014",
                // for instance, becomes 9014L.
                long Value = Convert.ToInt64(Setting.CimInstanceProperties["CurrentValue"].Value);
                Setting.CimInstanceProperties["CurrentValue"].Value = Value;
                Params.Add(CimMethodParameter.Create("Value", Value, CimFlags.In));
                return InvokeMethod(Vlan, "ValidateSetting", Params);
            }
            // Without bCurrentValue the display form is validated instead, through
            // ValidateSettingEx.
            Params.Add(CimMethodParameter.Create("DisplayValue", Setting.CimInstanceProperties["DisplayValue"].Value, CimFlags.In));
            return InvokeMethod(Vlan, "ValidateSettingEx", Params);
        }

        /* The VLANs are removed through the VLAN service of the first one's parent. */
        public CimMethodResult ValidateRemoveVLANs(CimInstance Vlan, string[] VLANIDs)
        {
            // The VLAN service is the one that shares the VLAN's ParentId. VLANIDs belonging to
            // another parent are still sent to this service.
            string where = WQLWhereFormat(new string[] { "ParentId" }, new string[] { Vlan.CimInstanceProperties["ParentId"].Value.ToString() }, new string[] { "=" }, null);
            CimInstance VlanService = CommonCode.First(WQLSelectQuery("IANet_802dot1QVLANService", where));

            CimMethodParametersCollection Params = new CimMethodParametersCollection();
            // The IDs are joined with commas; {"10","20"} becomes "10,20".
            Params.Add(CimMethodParameter.Create("VLANNumbers", string.Join(",", VLANIDs), CimFlags.In));
            return InvokeMethod(VlanService, "ValidateRemoveVLANs", Params);
        }

        /* -1 and null mean unchanged: the current values are sent. */
        public CimMethodResult ValidateModifyVLAN(CimInstance Vlan, long NewVLANID, string NewVLANName)
        {
            CimMethodParametersCollection Params = new CimMethodParametersCollection();
            Params.Add(CimMethodParameter.Create("VLANName", NewVLANName ?? Vlan.CimInstanceProperties["VLANName"].Value, CimFlags.In));
            // For example, NewVLANID -1 with NewVLANName "Sales" sends the VLAN's current number
            // and the new name. Any ID other than -1 is sent as given.
            Params.Add(CimMethodParameter.Create("VLANNumber", NewVLANID != -1 ? NewVLANID : Convert.ToInt64(Vlan.CimInstanceProperties["VLANNumber"].Value), CimFlags.In));
            return InvokeMethod(Vlan, "ValidateUpdate", Params);
        }
        #endregion
    }
}
