/*
 * Reads the jumbo packet setting of Intel VLANs through the root\intelncs2 CIM namespace and
 * writes each setting to the pipeline. BeginProcessing runs the environment checks once and builds
 * the query object that every later call uses. On each pipeline record, ProcessRecord first
 * resolves the target VLANs and then queries one IANet_VLANSettingEnum instance per VLAN. The
 * VLANs come from parent names or parent objects, from piped VLAN instances, or otherwise from a
 * GetVlans call with no parent list and only the VLANID filter.
 */
using System;
using System.Management.Automation;
using System.Collections.Generic;
using Microsoft.Management.Infrastructure;

namespace Intel.PowerShell.Network.VLAN
{
    [Cmdlet(VerbsCommon.Get, "IntelNetVLANJumboPacket", DefaultParameterSetName = "NameAndPass")]
    internal class GetIntelNetVLANJumboPacket : PSCmdlet
    {
        #region cmdlet Parameters

        /// <summary>
        /// Bound from the pipeline either as whole objects or by property name. Each instance is
        /// checked for class IANet_VLAN before use, and any that fail are reported and skipped.
        /// </summary>
        [Parameter(
            Mandatory = false,
            ValueFromPipeline = true,
            ValueFromPipelineByPropertyName = true),
        ValidateNotNullOrEmpty()]
        public CimInstance[] Vlan
        {
            get { return Input_Piped_Vlans; }
            set { Input_Piped_Vlans = value; }
        }
        private CimInstance[] Input_Piped_Vlans;

        [Parameter(
            Mandatory = false,
            ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public String[] ParentName
        {
            set { szInput_ParentName = value; }
            get { return szInput_ParentName; }
        }
        private String[] szInput_ParentName = null;

        [Parameter(
            Mandatory = false,
            ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Parent
        {
            set { moInput_Parent = value; }
            get { return moInput_Parent; }
        }
        private CimInstance[] moInput_Parent = null;

        [Parameter(
            Mandatory = false,
            ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public String[] VLANID
        {
            set { szInput_VLANIDs = value; }
            get { return szInput_VLANIDs; }
        }
        private String[] szInput_VLANIDs = null;
        #endregion

        #region cmdlet Variables
        private List<CimInstance> VlanList = new List<CimInstance>();
        private List<CimInstance> ParentList = new List<CimInstance>();
        private List<CimInstance> VLANs_to_getsettings = new List<CimInstance>();
        private IntelNetWMIQuery IntelNetQueryObject = null;
        #endregion

        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck();
            CommonCode.ANSInstallCheck();
            // Must run before ProcessRecord, since the parent lookup, the VLAN lookup and the
            // setting queries all go through this object.
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        protected override void ProcessRecord()
        {
            SetCommonVariablesAndCheckForConflicts();

            foreach (CimInstance Vlan_MI in VlanList)
            {      
                // Builds the filter from parallel arrays: three property names, their values and
                // their operators, plus two joiners placed between the three conditions. The
                // result selects ParentId equal to the VLAN's Name, Caption equal to *JumboPacket,
                // and ExposeLevel not equal to the hidden-setting constant.
                String WQLWhere = IntelNetQueryObject.WQLWhereFormat(
                    new String[] {   "ParentId",
                                        "Caption",
                                        "ExposeLevel"},
                    new String[] {   
                                        Vlan_MI.CimInstanceProperties["Name"].Value.ToString(),
                                        "*JumboPacket",
                                        Constants.HIDDEN_SETTING.ToString()},
                    new String[] { 
                                        "=",
                                        "=",
                                        "!="},
                    new String[] { 
                                        "AND",
                                        "AND"});    

                // Only the first match of the query is written. The true flag makes PowerShell
                // enumerate the object if it is a collection.
                WriteObject(CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_VLANSettingEnum", WQLWhere)), true);                
            }   
        }

        protected void CheckForConflictingParameters()
        {
            // Parent names, parent objects and piped VLANs are competing ways to choose VLANs.
            // When CommonCode.MutuallyExclusive rejects the mix, a terminating exception stops the
            // cmdlet.
            if (!CommonCode.MutuallyExclusive(false, new object[] { 
                                                                    szInput_ParentName,
                                                                    moInput_Parent,
                                                                    Input_Piped_Vlans }))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }

        }

        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();

            // Must be emptied because the piped branch appends to this list, and the method runs
            // once per pipeline record.
            VlanList.Clear();
            ParentList.Clear();
            ParentList = IntelNetQueryObject.GetParentObject(this, true, szInput_ParentName, moInput_Parent);

            // Parent input takes priority: parents found by name or object are expanded into their
            // VLANs, narrowed by VLANID.
            if (moInput_Parent != null || szInput_ParentName != null )
            {
                VlanList = IntelNetQueryObject.GetVlans(ParentList, szInput_VLANIDs);
            }
            else if (Input_Piped_Vlans != null) 
            {
                foreach (CimInstance moVlan in Input_Piped_Vlans)
                {
                    if (!CommonCode.ValidateClass(moVlan, "IANet_VLAN"))
                    {
                        // A non-terminating error, so the remaining piped VLANs are still
                        // processed.
                        WriteError(new ErrorRecord(new Exception(string.Format(OutputMessages.InvalidObject, "Vlan")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.ObjectNotFound, Input_Piped_Vlans));
                    }
                    else
                    {
                        VlanList.Add(moVlan);
                    }
                }
            }
            else
            {
                VlanList = IntelNetQueryObject.GetVlans(null, szInput_VLANIDs);
            }
        }
    }
}
