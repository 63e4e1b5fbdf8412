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

        #region VLAN
        public CimInstance GetCreateVLANObject(CimInstance Parent)
        {
            CimInstance VlanParent = Parent;

            if (CommonCode.ValidateClass(Parent, "IANet_TeamOfAdapters"))
            {
                string where = WQLWhereFormat(new string[] { "DeviceID" }, new string[] { Parent.CimInstanceProperties["Name"].Value.ToString() }, new string[] { "=" }, null);
                VlanParent = CommonCode.First(WQLSelectQuery("IANet_LogicalEthernetAdapter", where));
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
            foreach (CimInstance Vlan in (CimInstance[])Result.OutParameters["VLANpath"].Value)
            {
                Out.Add(GetUpdatedObject(Vlan));
            }
            return Out.ToArray();
        }

        public CimInstance[] GetVlanSettings(CimInstance Vlan)
        {
            string where = WQLWhereFormat(new string[] { "ParentId", "Caption", "ExposeLevel" },
                                          new string[] { Vlan.CimInstanceProperties["Name"].Value.ToString(), "*JumboPacket", "3" },
                                          new string[] { "=", "=", "!=" },
                                          new string[] { "AND", "AND" });
            return WQLSelectQuery("IANet_VLANSettingEnum", where);
        }

        public CimMethodResult ValidateVlanSetting(CimInstance Setting, bool bCurrentValue)
        {
            string where = WQLWhereFormat(new string[] { "Name" }, new string[] { Setting.CimInstanceProperties["ParentID"].Value.ToString() }, new string[] { "=" }, null);
            CimInstance Vlan = CommonCode.First(WQLSelectQuery("IANet_VLAN", where));

            CimMethodParametersCollection Params = new CimMethodParametersCollection();
            Params.Add(CimMethodParameter.Create("SettingName", Setting.CimInstanceProperties["Caption"].Value.ToString(), CimFlags.In));

            if (bCurrentValue)
            {
                long Value = Convert.ToInt64(Setting.CimInstanceProperties["CurrentValue"].Value);
                Setting.CimInstanceProperties["CurrentValue"].Value = Value;
                Params.Add(CimMethodParameter.Create("Value", Value, CimFlags.In));
                return InvokeMethod(Vlan, "ValidateSetting", Params);
            }
            Params.Add(CimMethodParameter.Create("DisplayValue", Setting.CimInstanceProperties["DisplayValue"].Value, CimFlags.In));
            return InvokeMethod(Vlan, "ValidateSettingEx", Params);
        }

        /* The VLANs are removed through the VLAN service of the first one's parent. */
        public CimMethodResult ValidateRemoveVLANs(CimInstance Vlan, string[] VLANIDs)
        {
            string where = WQLWhereFormat(new string[] { "ParentId" }, new string[] { Vlan.CimInstanceProperties["ParentId"].Value.ToString() }, new string[] { "=" }, null);
            CimInstance VlanService = CommonCode.First(WQLSelectQuery("IANet_802dot1QVLANService", where));

            CimMethodParametersCollection Params = new CimMethodParametersCollection();
            Params.Add(CimMethodParameter.Create("VLANNumbers", string.Join(",", VLANIDs), CimFlags.In));
            return InvokeMethod(VlanService, "ValidateRemoveVLANs", Params);
        }

        /* -1 and null mean unchanged: the current values are sent. */
        public CimMethodResult ValidateModifyVLAN(CimInstance Vlan, long NewVLANID, string NewVLANName)
        {
            CimMethodParametersCollection Params = new CimMethodParametersCollection();
            Params.Add(CimMethodParameter.Create("VLANName", NewVLANName ?? Vlan.CimInstanceProperties["VLANName"].Value, CimFlags.In));
            Params.Add(CimMethodParameter.Create("VLANNumber", NewVLANID != -1 ? NewVLANID : Convert.ToInt64(Vlan.CimInstanceProperties["VLANNumber"].Value), CimFlags.In));
            return InvokeMethod(Vlan, "ValidateUpdate", Params);
        }
        #endregion
    }
}
