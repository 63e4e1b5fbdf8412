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
        public IntelNetWMIQuery(string NameSpaceString = "root\\intelncs2") : base(NameSpaceString)
        {
        }
        #endregion

        #region Adapter
        public List<CimInstance> GetAdapterObjects(bool bLimitError, List<object> InvalidObjects, string[] szAdapterNameArray = null, CimInstance[] AdapterArray = null)
        {
            List<CimInstance> Out = new List<CimInstance>();

            if (szAdapterNameArray != null)
            {
                foreach (string AdapterName in szAdapterNameArray)
                {
                    string where = WQLWhereFormat(new string[] { "Name", "OriginalDisplayName" }, new string[] { AdapterName, AdapterName }, new string[] { "like", "like" }, new string[] { "OR" });

                    CimInstance[] result = GetPresentAdapters(where, null);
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

        public CimInstance GetAdapterObject(bool bLimitError, object InvalidObject, string szAdapterName = null, CimInstance InputAdapter = null)
        {
            CimInstance Return = null;

            if (szAdapterName != null)
            {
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
        #endregion

        #region Teams
        public List<CimInstance> GetTeamObjects(bool bLimitError, List<object> InvalidObjects, string[] szTeamNameArray = null, CimInstance[] TeamObjArray = null, CimInstance MemberAdapter = null)
        {
            List<CimInstance> Out = new List<CimInstance>();

            if (szTeamNameArray != null)
            {
                foreach (string TeamName in szTeamNameArray)
                {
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
                    return Out;
                }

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
            return InvokeMethod(CommonCode.First(Adapters), "ValidateSettingOnNewTeamEx", Params, -1);
        }

        public CimInstance CreateTeam(CimInstance[] Adapters, string TeamMode, string TeamName, uint Profile)
        {
            CimMethodParametersCollection Params = new CimMethodParametersCollection();
            Params.Add(CimMethodParameter.Create("Adapters", Adapters, CimType.ReferenceArray, CimFlags.In));
            Params.Add(CimMethodParameter.Create("TeamMode", TeamMode, CimFlags.In));
            Params.Add(CimMethodParameter.Create("TeamName", TeamName, CimFlags.In));
            if (Profile != 0)
            {
                Params.Add(CimMethodParameter.Create("PerformanceProfile", Profile, CimFlags.In));
            }
            CimMethodResult Result = InvokeMethod("IANet_TeamOfAdapters", "CreateTeam2Ex", Params, -1);
            return GetUpdatedObject((CimInstance)Result.OutParameters["TeamPath"].Value);
        }

        public CimMethodResult ValidateRemoveTeam(CimInstance Team)
        {
            return InvokeMethod(Team, "ValidateRemoveTeam", null, -1);
        }

        public void RemoveTeam(CimInstance Team)
        {
            // The team goes with its logical adapter
            string where = WQLWhereFormat(new string[] { "DeviceID" }, new string[] { Team.CimInstanceProperties["Name"].Value.ToString() }, new string[] { "=" }, null);
            RemoveObject(CommonCode.First(WQLSelectQuery("IANet_LogicalEthernetAdapter", where, -1)));
        }

        public CimInstance[] GetTeamSettings(CimInstance Team, string RegistryKeyword, string DisplayName)
        {
            string TeamId = Team.CimInstanceProperties["Name"].Value.ToString();
            string where;
            if (RegistryKeyword != null)
            {
                where = WQLWhereFormat(new string[] { "ParentId", "RegistryKeyword", "ExposeLevel" }, new string[] { TeamId, RegistryKeyword, "3" }, new string[] { "=", "=", "!=" }, new string[] { "AND", "AND" });
            }
            else if (DisplayName != null)
            {
                where = WQLWhereFormat(new string[] { "ParentId", "DisplayName", "ExposeLevel" }, new string[] { TeamId, DisplayName, "3" }, new string[] { "=", "=", "!=" }, new string[] { "AND", "AND" });
            }
            else
            {
                where = WQLWhereFormat(new string[] { "ParentId", "ExposeLevel" }, new string[] { TeamId, "3" }, new string[] { "=", "!=" }, new string[] { "AND" });
            }
            return WQLSelectQuery("IANet_TeamSetting", where, -1);
        }

        public CimMethodResult ValidateTeamSetting(CimInstance Setting, bool bCurrentValue, bool bSetOnNoError)
        {
            // The new value is already on the setting; SetValuesOnNoError 0 only validates it
            string szValue = CommonCode.ValidateClass(Setting, "IANet_TeamSettingMultiString") ? "CurrentValues" : "CurrentValue";
            CimMethodParametersCollection Params = new CimMethodParametersCollection();
            Params.Add(CimMethodParameter.Create("CurrentValue", Setting.CimInstanceProperties[szValue].Value, CimFlags.In));
            Params.Add(CimMethodParameter.Create("DisplayValue", Setting.CimInstanceProperties["DisplayValue"].Value, CimFlags.In));
            Params.Add(CimMethodParameter.Create("SetValuesOnNoError", (uint)(bSetOnNoError ? 2 : 0), CimFlags.In));
            return InvokeMethod(Setting, "ValidateAndSetSetting", Params);
        }

        public CimMethodResult ValidateAddTeamMembers(CimInstance Team, CimInstance[] Adapters)
        {
            CimMethodParametersCollection Params = new CimMethodParametersCollection();
            Params.Add(CimMethodParameter.Create("Adapters", Adapters, CimType.ReferenceArray, CimFlags.In));
            Params.Add(CimMethodParameter.Create("TeamMode", Team.CimInstanceProperties["TeamMode"].Value, CimFlags.In));
            return InvokeMethod(Team, "ValidateAddAdaptersEx", Params);
        }

        public CimInstance CreateTeamMember(CimInstance Team, CimInstance Adapter)
        {
            CimInstance Member = GetClassDefObj("IANet_TeamedMemberAdapter");
            Member.CimInstanceProperties["GroupComponent"].Value = Team;
            Member.CimInstanceProperties["PartComponent"].Value = Adapter;
            CreateObject(Member);
            return GetUpdatedObject(Team);
        }

        public CimInstance RemoveTeamMember(CimInstance Adapter)
        {
            CimInstance[] References = ReferencesQuery(Adapter, "IANet_TeamedMemberAdapter");
            if (References.Length != 1)
            {
                return null;
            }
            CimInstance Removal = CommonCode.First(References);
            RemoveObject(Removal);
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
            CimMethodParametersCollection Params = new CimMethodParametersCollection();
            Params.Add(CimMethodParameter.Create("PrimaryAdapter", Primary, CimType.Reference, CimFlags.In));
            Params.Add(CimMethodParameter.Create("SecondaryAdapter", Secondary, CimType.Reference, CimFlags.In));
            Params.Add(CimMethodParameter.Create("SetValuesOnNoError", (UInt32)0, CimFlags.In));
            return InvokeMethod(Team, "ValidateAndSetAdapterPriority", Params);
        }

        public void SetTeamPrimaries(CimInstance Team, CimInstance Primary, CimInstance Secondary)
        {
            CimMethodParametersCollection Params = new CimMethodParametersCollection();
            Params.Add(CimMethodParameter.Create("PrimaryAdapter", Primary, CimType.Reference, CimFlags.In));
            Params.Add(CimMethodParameter.Create("SecondaryAdapter", Secondary, CimType.Reference, CimFlags.In));
            Params.Add(CimMethodParameter.Create("SetValuesOnNoError", (UInt32)2, CimFlags.In));
            InvokeMethod(Team, "ValidateAndSetAdapterPriority", Params);
        }

        public CimMethodResult ValidateRemovePriority(CimInstance Team, bool bRemovePrimary, bool bRemoveSecondary)
        {
            // Validate the priorities the team keeps: null for each one removed, the current adapter for each one kept
            CimMethodParametersCollection Params = new CimMethodParametersCollection();
            foreach (string Priority in new string[] { "PrimaryAdapter", "SecondaryAdapter" })
            {
                object Current = Team.CimInstanceProperties[Priority].Value;
                CimInstance Kept = null;
                if (Current != null && !(Priority == "PrimaryAdapter" ? bRemovePrimary : bRemoveSecondary))
                {
                    string where = WQLWhereFormat(new string[] { "Name" }, new string[] { Current.ToString() }, new string[] { "=" }, null);
                    Kept = CommonCode.First(WQLSelectQuery("IANet_PhysicalEthernetAdapter", where, -1));
                }
                Params.Add(CimMethodParameter.Create(Priority, Kept, CimType.Reference, CimFlags.In));
            }
            Params.Add(CimMethodParameter.Create("SetValuesOnNoError", (UInt32)0, CimFlags.In));
            return InvokeMethod(Team, "ValidateAndSetAdapterPriority", Params);
        }

        public void RemovePriority(CimInstance Adapter)
        {
            // AdapterFunction 0: no preferred priority
            CimInstance Member = CommonCode.First(ReferencesQuery(Adapter, "IANet_TeamedMemberAdapter"));
            Member.CimInstanceProperties["AdapterFunction"].Value = (UInt32)0;
            SetObject(Member);
        }
        #endregion

        #region Parent
        public List<CimInstance> GetParentObject(bool bLimitErrors, List<object> InvalidObjects, string[] szParentNameArray = null, CimInstance[] ParentArray = null)
        {
            List<CimInstance> Out = new List<CimInstance>();

            if (szParentNameArray != null)
            {
                foreach (string ParentName in szParentNameArray)
                {
                    string where = WQLWhereFormat(new string[] { "Name", "OriginalDisplayName" }, new string[] { ParentName, ParentName }, new string[] { "like", "like" }, new string[] { "OR" });
                    CimInstance[] Adapters = GetPresentAdapters(where, null);

                    where = WQLWhereFormat(new string[] { "TeamName", "Team" }, new string[] { ParentName, ParentName }, new string[] { "like", "Like" }, new string[] { "OR" });
                    CimInstance[] Teams = WQLSelectQuery("IANet_TeamofAdapters", where);

                    if (!bLimitErrors && Adapters.Length == 0 && Teams.Length == 0)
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
                    Out.Add(Parent);
                }
            }
            return Out;
        }
        #endregion
    }
}
