using System;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Collections.Generic;
using Microsoft.Management.Infrastructure;

namespace Intel.Network.VLAN
{
    /// <summary>
    /// <para type="synopsis">Removes vlans created by the cmdlets on the adapter specified by the Parent parameter.</para>
    /// <para type="description">This cmdlet will remove the vlan specified by the VLANID parameter if the Vlan associated with Parent is bound to the vlan created by this module, otherwise it will not.</para>
    /// </summary> 
    [Cmdlet(VerbsCommon.Remove, "IntelNetVLAN", DefaultParameterSetName = "ParentName", SupportsShouldProcess=false, ConfirmImpact=ConfirmImpact.None)] 
    public class RemoveIntelNetVlan : PSCmdlet
    {
        /// <summary>
        /// <para type="description">Enter the Vlans that you want to remove.</para>
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = "Vlan")]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Vlan
        {
            get { return Input_Piped_Vlans; }
            set { Input_Piped_Vlans = value; }
        }
        /// <summary>
        /// <para type="description">Enter the Adapter that the Vlan belongs to specified by a string array containing the arrays name and the arrays DeviceID property separated by a semicolon or just the arrays name. The DeviceID will make this module load faster by reducing the need to query for properties, so it is recommended that you include this. However, you can reduce the amount of typing required and more easily manage scripts by excluding the DeviceID; that is why the option is available. Cannot use wildcards, use Get-IntelNetAdapter to get valid input.</para>
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = false, ParameterSetName = "ParentName")]
        [ValidateNotNullOrEmpty]
        public string[] ParentName
        {
            get { return szInput_ParentName; }
            set { szInput_ParentName = value; }
        }
        /// <summary>
        /// <para type="description">Enter the Adapter that the Vlan belongs to specified by CIM instance of the Adapter from Get-Adapter. Use this if you want to script the module and are familiar with CIM. Use the ParentName parameter if you are typing this manually.</para>
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = false, ParameterSetName = "Parent")]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Parent
        {
            get { return moInput_Parent; }
            set { moInput_Parent = value; }
        }
        /// <summary>
        /// <para type="description">Enter any combination of vlans to remove. Make sure the vlan is not set to the native vlan before removing it.</para>
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = false, ParameterSetName = "ParentName")]
        [Parameter(Mandatory = true, ValueFromPipeline = false, ParameterSetName = "Parent")]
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

            if (!CommonCode.AdminCheck())
            {
                throw new Exception(OutputMessages.InvalidPrivileges);
            }

            if (!CommonCode.ANSInstallCheck())
            {
                throw new Exception(OutputMessages.ANSRequired);
            }

            // The query object is created only after both checks pass. The later steps use it and
            // call CleanUp after each query.
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }
        /// <summary>
        /// Runs CIM queries to search for the vlans to remove
        /// </summary> 
        protected override void ProcessRecord()
        {
            SetCommonVariables();
            // ProcessRecord doesn't remove anything. The Parent and ParentName sets look up VLANs
            // from the adapters, and the Vlan set collects piped objects. EndProcessing then
            // validates every collected VLAN in one call.
            if ((moInput_Parent != null) || (szInput_ParentName != null))
            {
                if (ParentList.Count != 0)
                {
                    // This replaces the list rather than adding to it. The parent inputs are not
                    // pipeline-bound, so this branch runs once. If every parent was filtered out,
                    // the list stays empty and nothing is removed.
                    RemoveVlanArray = IntelNetQueryObject.GetVlans(ParentList, szInput_VLANIDs);
                }
            }

            else
            {
                // Piped VLANs accumulate across ProcessRecord calls. An object of any other class
                // is reported and left out, and the remaining objects are still collected.
                foreach (CimInstance Vlan in Input_Piped_Vlans)
                {
                    if (!CommonCode.ValidateClass(Vlan, "IANet_VLAN"))
                    {
                        WriteError(new ErrorRecord( new Exception(String.Format(OutputMessages.InvalidObject, "Vlan")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Input_Piped_Vlans));
                    }
                    else
                        RemoveVlanArray.Add(Vlan);
                }
            }
        }
        protected override void EndProcessing()
        {
            // The IDs of every collected VLAN go into the single validation call below.
            List<string> VlanIDs = new List<string>();
            foreach (CimInstance Vlan in RemoveVlanArray)
            {
                VlanIDs.Add(Vlan.CimInstanceProperties["VLANID"].Value.ToString());
            }
            CimInstance StopMessage = null;
            bool ValidationFailed = false;
            try
            {
                // With no VLANs collected, validation is skipped and the removal loop below has
                // nothing to do.
                if (RemoveVlanArray.Count != 0)
                {
                    // One validation call, made on the first VLAN, covers the whole ID list. A
                    // stop message for any VLAN therefore blocks removal of all of them.
                    CimMethodResult Result = IntelNetQueryObject.ValidateRemoveVLANs(RemoveVlanArray[0], VlanIDs.ToArray());
                    StopMessage = CommonCode.GetStopMessage(Result);
                    if (StopMessage != null)
                    {
                        WriteError(new ErrorRecord(new Exception(StopMessage.CimInstanceProperties["MessageText"].Value.ToString()), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Input_Piped_Vlans));
                        ValidationFailed = true;
                    }
                }
            }
            catch
            {
                // An exception during validation is treated like a stop message, so nothing is
                // removed.
                WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToRemoveVlan), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Input_Piped_Vlans));
                ValidationFailed = true;
            }
            finally
            {
                // CleanUp runs whether validation passed, returned a stop message or threw.
                IntelNetQueryObject.CleanUp();
            }

            if (!ValidationFailed)
            {
                foreach (CimInstance Vlan in RemoveVlanArray)
                {
                    try
                    {
                        // Each removal has its own try. A failed VLAN is reported and the rest are
                        // still removed.
                        IntelNetQueryObject.RemoveObject(Vlan);
                    }
                    catch
                    {
                        WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToRemoveVlan), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Input_Piped_Vlans));
                    }
                    finally
                    {
                        IntelNetQueryObject.CleanUp();
                    }
                }
            }
            bool InvokeOnFail = false;
            // Third-party adapters set aside in SetCommonVariables are reported even when
            // validation failed.
            PowerShellCommonCode.DisplayThirdPartyMessage(ThirdPartyAdapterList, this, InvokeOnFail);
        }
        protected void SetCommonVariables()
        {
            ParentList.Clear();
            List<object> BadParents = new List <object>();
            List<object> BadRecoveryParents = new List<object>();
            ParentList = IntelNetQueryObject.GetParentObject(false, BadParents, szInput_ParentName, moInput_Parent);
            // Third-party adapters are moved out of ParentList into ThirdPartyAdapterList, so no
            // VLANs are looked up on them.
            ParentList = PowerShellCommonCode.RemoveAndGetThirdPartyAdapters(ParentList, ThirdPartyAdapterList);

            foreach(object Bad in BadParents)
            {
                WriteError(new ErrorRecord( new Exception(String.Format(OutputMessages.InvalidObject, "Parent")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Bad ));
            }

            // Every parent added to BadRecoveryParents is reported below as being in recovery
            // mode.
            CommonCode.CheckForRecoveryMode(IntelNetQueryObject, BadRecoveryParents, ParentList);

            foreach(object Bad in BadRecoveryParents)
            {
                WriteError(new ErrorRecord( new Exception(OutputMessages.DeviceInRecoveryMode), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Bad ));
            }
        }
        private CimInstance[] Input_Piped_Vlans = null;
        private List<CimInstance> RemoveVlanArray = new List<CimInstance>();
        private List<CimInstance> ParentList = new List<CimInstance>(); 
        private List<CimInstance> ThirdPartyAdapterList = new List<CimInstance>();
        private IntelNetWMIQuery IntelNetQueryObject = null;
        private string[] szInput_ParentName = null;
        private CimInstance[] moInput_Parent = null;
        private string[] szInput_VLANIDs = null;
    }
}
