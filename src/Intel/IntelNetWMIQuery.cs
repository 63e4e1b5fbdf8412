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
    }
}
