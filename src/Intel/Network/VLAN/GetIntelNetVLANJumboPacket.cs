using System;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Collections.Generic;
using Microsoft.Management.Infrastructure;

namespace Intel.Network.VLAN
{
    /// <summary>
    /// <para type="synopsis">Gets vlan settings for vlans created by this module, not those created by the OS.</para>
    /// <para type="description">This cmdlet will return VLAN settings by processing a list of parent adapters and select any that are members of the supplied VlanIDs array or all of them if none are specified. You may also query for a specified list of VLANs. If no parents are supplied and one or more VLANS are piped in their settings will be returned if they have been created by this module.</para>
    /// </summary> 
    [Cmdlet(VerbsCommon.Get, "IntelNetVLANJumboPacket", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess=false, ConfirmImpact=ConfirmImpact.None)] 
    public class GetIntelNetVLANJumboPacket : PSCmdlet
    {
        /// <summary>
        /// <para type="description">Get settings for all the vlans specified, If you pipe a vlan it will get that vlan's settings, otherwise it will search for a vlan that has a parent as specified by the Parent parameter. If no Parents are selected then it will return the values of all the vlans specified that were created by this module.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Vlan
        {
            get { return Input_Piped_Vlans; }
            set { Input_Piped_Vlans = value; }
        }
        /// <summary>
        /// <para type="description">Get settings for all the parents specified by a string array containing the arrays name and the arrays DeviceID property separated by a semicolon or just the arrays name. You may also specifiy any vlans separated by a comma. The DeviceID will make this module load faster by reducing the need to query for properties, so it is recommended that you include this. However, you can reduce the amount of typing required and more easily manage scripts by excluding the DeviceID; that is why the option is available. Cannot use wildcards, use Get-IntelNetAdapter to get valid input.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string[] ParentName
        {
            get { return szInput_ParentName; }
            set { szInput_ParentName = value; }
        }
        /// <summary>
        /// <para type="description">Get settings for all the adapters specified by the CIM instance from Get-IntelNetAdapter, use this if you are scripting and please get familiar with performance aspects of CIM instances. Use the ParentName if using the module manually.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Parent
        {
            get { return moInput_Parent; }
            set { moInput_Parent = value; }
        }
        /// <summary>
        /// <para type="description">Only get settings for vlans that belong to a parent when used with the Parent or ParentName parameter. Cannot be used with the Vlan parameter. Only get settings for any combination of vlans that exist.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string[] VLANID
        {
            get { return szInput_VLANIDs; }
            set { szInput_VLANIDs = value; }
        }

        /// <summary>
        /// Validate inputs and enviornment, this will throw an exception which is shown to the user if there is an error
        /// </summary> 
        protected override void BeginProcessing()
        {
            // Both checks run once, before any pipeline input, so a failure here stops the cmdlet
            // before a single record is processed.
            if (!CommonCode.AdminCheck())
            {
                throw new Exception(OutputMessages.InvalidPrivileges);
            }

            if (!CommonCode.ANSInstallCheck())
            {
                throw new Exception(OutputMessages.ANSRequired);
            }

            // Created once and reused by every ProcessRecord call, so each record's queries go
            // through the same root\intelncs2 connection object.
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }
        /// <summary>
        /// Runs CIM queries to search for objects and display the user specified information
        /// </summary> 
        protected override void ProcessRecord()
        {
            SetCommonVariablesAndCheckForConflicts();
            // ProcessRecord runs once per piped record, so parents and vlans are resolved again
            // for each record.
            foreach(CimInstance Vlan in VlanList)
            {
                // Passing true makes PowerShell emit each element of the returned settings
                // separately rather than one collection object.
                WriteObject(CommonCode.First(IntelNetQueryObject.GetVlanSettings(Vlan)), true);
            }

            bool InvokeOnFail = true;
            PowerShellCommonCode.DisplayThirdPartyMessage(ThirdPartyAdapterList, this, InvokeOnFail);
        }

        protected void CheckForConflictingParameters()
        {

            // A conflict throws from inside ProcessRecord, which ends the whole pipeline rather
            // than just skipping this record.
            if (!CommonCode.MutuallyExclusive(false, szInput_ParentName, moInput_Parent, Input_Piped_Vlans))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }
        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();

            // The lists are fields that outlive one record, so they are emptied here to keep a
            // previous record's vlans from being written again.
            VlanList.Clear();
            ParentList.Clear();
            List<object> BadInput = new List<object>();
            List <object> BadRecoveryParents = new List<object>();
            ParentList = IntelNetQueryObject.GetParentObject(true, BadInput, szInput_ParentName, moInput_Parent);
            // Third-party adapters are taken out of the parent list so no vlan query runs against
            // them; the removed ones are reported after the output in ProcessRecord.
            ParentList = PowerShellCommonCode.RemoveAndGetThirdPartyAdapters(ParentList, ThirdPartyAdapterList);

            foreach(object Bad in BadInput)
            {
                WriteError(new ErrorRecord( new Exception(String.Format(OutputMessages.InvalidObject, "Parent")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Bad ));
            }

            // Parents found in recovery mode are reported as non-terminating errors below.
            CommonCode.CheckForRecoveryMode(IntelNetQueryObject, BadRecoveryParents, ParentList);

            foreach(object Bad in BadRecoveryParents)
            {
                WriteError(new ErrorRecord( new Exception(OutputMessages.DeviceInRecoveryMode), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Bad ));
            }

            // Parent parameters take precedence over piped vlans. If parents were given but none
            // survived the filtering above, VlanList stays empty instead of falling back to every
            // vlan.
            if((szInput_ParentName != null) ||((moInput_Parent != null)))
            {
                if(ParentList.Count != 0)
                {
                    VlanList = IntelNetQueryObject.GetVlans(ParentList, szInput_VLANIDs);
                }
            }
            else if(Input_Piped_Vlans != null)
            {
                foreach(CimInstance Vlan in Input_Piped_Vlans)
                {
                    // A piped object of the wrong class is reported and skipped; the remaining
                    // piped vlans are still processed.
                    if (!CommonCode.ValidateClass(Vlan, "IANet_VLAN"))
                    {
                        WriteError(new ErrorRecord( new Exception(String.Format(OutputMessages.InvalidObject, "Vlan")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Input_Piped_Vlans ));
                    }
                    else
                        VlanList.Add(Vlan);
                }
            }
            else
            {
                // With no parents and no piped vlans, every vlan is queried, narrowed by VLANID
                // when it is given.
                VlanList = IntelNetQueryObject.GetVlans(null, szInput_VLANIDs);
            }
        }
        private CimInstance[] Input_Piped_Vlans = null;
        private List<CimInstance> VlanList = new List<CimInstance>();
        private List<CimInstance> ParentList = new List<CimInstance>();
        private List<CimInstance> ThirdPartyAdapterList = new List<CimInstance>();
        private IntelNetWMIQuery IntelNetQueryObject = null;
        private string[] szInput_ParentName = null;
        private CimInstance[] moInput_Parent = null;
        private string[] szInput_VLANIDs = null;
    }
}
