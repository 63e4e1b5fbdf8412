using Microsoft.Management.Infrastructure;
using Microsoft.PowerShell.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Intel.PowerShell.Network.Adapter;
using System.Collections;
using System.Security.Principal;

/* ------------------------------------------------------------
 * DESCRIPTION:
 *      This file contains the IntelNet Cmdlet definitions for
 *      functions starting with "Get-".
 * -------------------------------------------------------------*/

namespace Intel.PowerShell.Network.Adapter
{
    /// <summary>
    /// Writes status objects for each selected adapter; Status picks which kind. Name and Adapter
    /// cannot be combined (see CheckForConflictingParameters).
    /// </summary>
    [Cmdlet(
        VerbsCommon.Get, "IntelNetAdapterStatus",
        DefaultParameterSetName = "NameAndPass",
        SupportsShouldProcess = false,
        ConfirmImpact = ConfirmImpact.None)]
    internal class GetIntelNetAdapterStatus : PSCmdlet
    {
        private List<CimInstance> AdapterList = new List<CimInstance>();
        private IntelNetWMIQuery IntelNetQueryObject = null;

        private string[] szInput_Name = null;
        private string szInput_Status = null;
        private CimInstance[] Input_Adapter; //Handle to Adapter object

        [Parameter(
             Mandatory = false,
             ValueFromPipeline = true,
             ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Adapter
        {
            get
            {
                return Input_Adapter;
            }
            set
            {
                Input_Adapter = value;
            }
        }

        [Parameter(
            Mandatory = false,
            ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        public string[] Name
        {
            get
            {
                return (szInput_Name);
            }
            set
            {
                szInput_Name = value;
            }
        }

        /// <summary>
        /// ValidateSet accepts any letter case, so ProcessRecord upper-cases the value before
        /// matching it.
        /// </summary>
        [Parameter(
            Mandatory = true,
            ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty()]
        [ValidateSet("FCoE", "DCB", "Virtualization", "General")]
        public string Status
        {
            get
            {
                return (szInput_Status);
            }
            set
            {
                szInput_Status = value;
            }
        }

        protected override void
        BeginProcessing()
        {
            CommonCode.AdminCheck();

            //Open namespace for later calls
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        /// <summary>
        /// This function performs the Get-IntelNetAdapterStatus command.  It is the main body of
        /// this class.
        /// </summary>
        protected override void
        ProcessRecord()
        {
            // Conflicting parameters are rejected before any adapter query is made.
            SetCommonVariablesAndCheckForConflicts();

            foreach (CimInstance Adapter in AdapterList)
            {
                // Upper-casing makes "fcoe" and "FCoE" reach the same case. Given the ValidateSet,
                // the default branch is never taken.
                switch (szInput_Status.ToUpper())
                {
                    case "FCOE":
                        FCoEStatus(Adapter);
                        break;
                    case "DCB":
                        DCBStatus(Adapter);
                        break;
                    case "VIRTUALIZATION":
                        VirtualizationStatus(Adapter);
                        break;
                    case "GENERAL":
                        AdapterStatus(Adapter);
                        break;
                    default:
                        break;
                }
            }

            IntelNetQueryObject.CleanUp();
        }

        /// <summary>
        /// Copies a fixed set of adapter properties into one AdapterStats object, with no further
        /// query.
        /// </summary>
        protected void AdapterStatus(CimInstance Adapter)
        {
            AdapterStats AdapterStat = new AdapterStats();
            AdapterStat.Name = Adapter.CimInstanceProperties["Name"].Value;
            AdapterStat.LinkStatus = Adapter.CimInstanceProperties["SpeedString"].Value;
            AdapterStat.MediaType = Adapter.CimInstanceProperties["MediaType"].Value;
            AdapterStat.MediaTypeString = Adapter.CimInstanceProperties["MediaTypeString"].Value;
            AdapterStat.DeviceStatus = Adapter.CimInstanceProperties["DeviceStatus"].Value;
            AdapterStat.DeviceStatusString = Adapter.CimInstanceProperties["DeviceStatusString"].Value;
            AdapterStat.Temperature = Adapter.CimInstanceProperties["Temperature"].Value;
            AdapterStat.TemperatureString = Adapter.CimInstanceProperties["Temperaturestring"].Value;
            AdapterStat.EEE = Adapter.CimInstanceProperties["EEE"].Value;

            WriteObject(AdapterStat, true);
        }

        /// <summary>
        /// Adapters without FCoE capability produce an error only when the user named or piped
        /// adapters. When all adapters are being listed, they are skipped silently.
        /// </summary>
        protected void FCoEStatus(CimInstance Adapter)
        {
            /* Prereq Checks */
            CommonCode.FCoEInstallCheck();

            //Is FCoE Capability supported => not a good adapter
            if (!CommonCode.IsCapabilityPresent(Adapter, (int)IANet_Capability.FCoE))
            {
                //If user provides a bad named adapter, error out
                //If an adapter without class data was given.. skip it
                if (szInput_Name != null || Input_Adapter != null)
                    WriteError(new ErrorRecord(new Exception(OutputMessages.FCoERequired), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Adapter));

                // Either way, no statistics query is made for an unsupported adapter.
                return;
            }

            /* Get All FCoE Statistics and Status */
            string[] whereProp = new string[] { "DeviceID" };
            // The filter is DeviceID = this adapter's DeviceID, so only this adapter's FCoE
            // statistics rows come back.
            string[] whereValue = new string[] { Adapter.CimInstanceProperties["DeviceID"].Value.ToString() };
            string[] whereOp = new string[] { "=" };
            string whereClause = IntelNetQueryObject.WQLWhereFormat(whereProp, whereValue, whereOp);

            CimInstance[] FCoEStats = IntelNetQueryObject.WQLSelectQuery("IANet_FCoEStatistics", whereClause, -1);

            WriteObject(FCoEStats, true);
        }

        /// <summary>
        /// Same rule as FCoEStatus: an error only for explicitly chosen adapters, a silent skip
        /// otherwise.
        /// </summary>
        protected void DCBStatus(CimInstance Adapter)
        {
            /* Prereq Checks */
            CommonCode.DCBInstallCheck();

            //Is DCB Capability supported => not a good adapter
            if (!CommonCode.IsCapabilityPresent(Adapter, (int)IANet_Capability.DCB))
            {
                //If user provides a bad named adapter, error out
                //If an adapter without class data was given.. skip it
                if (szInput_Name != null || Input_Adapter != null)
                    WriteError(new ErrorRecord(new Exception(OutputMessages.DCBRequired), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Adapter));

                return;
            }

            /* Get DCB settings */
            string[] whereProp = new string[] { "ParentId", 
                                                "GroupId" };

            // whereValue must line up index-for-index with whereProp: ParentId gets the adapter
            // DeviceID and GroupId gets the DCB group id.
            string[] whereValue = new string[] { Adapter.CimInstanceProperties["DeviceID"].Value.ToString(), 
                                                Constants.DCB_GROUP_ID };

            string[] whereOp = new string[] { "=", 
                                                "=" };

            // Combining operators number one fewer than conditions. Two conditions need one "AND".
            string[] whereCombOp = new string[] { "AND" };
            string whereClause_Setting = IntelNetQueryObject.WQLWhereFormat(whereProp, whereValue, whereOp, whereCombOp);

            // Each matching setting becomes one DcbSetting with only Name, DisplayName and
            // DisplayValue.
            CimInstance[] AdapterDcbSettings = IntelNetQueryObject.WQLSelectQuery("IANet_AdapterSetting", whereClause_Setting, -1);
            foreach (CimInstance AdapterDcbSetting in AdapterDcbSettings)
            {
                DcbSetting TempObject = new DcbSetting();

                TempObject.Name = AdapterDcbSetting.CimInstanceProperties["Name"].Value;
                TempObject.DisplayName = AdapterDcbSetting.CimInstanceProperties["DisplayName"].Value;
                TempObject.DisplayValue = AdapterDcbSetting.CimInstanceProperties["DisplayValue"].Value;

                WriteObject(TempObject, true);
            }
        }

        /// <summary>
        /// Writes VMQ queue rows and then SR-IOV queue rows. A missing or disabled VMQ ends the
        /// method, with an error only for explicitly chosen adapters. A missing or disabled SR-IOV
        /// ends it silently after the VMQ rows.
        /// </summary>
        protected void VirtualizationStatus(CimInstance Adapter)
        {
            IntelNetWMIQuery.WhereObject localWhereObject = new IntelNetWMIQuery.WhereObject();
            localWhereObject.WhereProp = new string[] { "ParentId", "RegistryKeyword" };
            localWhereObject.WhereValue = new string[] { Adapter.CimInstanceProperties["DeviceID"].Value.ToString(), "*VMQ" };
            localWhereObject.WhereOp = new string[] { "=", "=" };
            localWhereObject.WhereComboOp = new string[] { "AND" };

            // A null result, meaning no *VMQ setting was found, is treated the same as VMQ
            // disabled.
            CimInstance VMQstate = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_AdapterSetting", IntelNetQueryObject.WQLWhereFormat(localWhereObject), -1));

            if ((VMQstate == null) ||
                (VMQstate.CimInstanceProperties["CurrentValue"].Value.ToString() == Constants.ADAPTER_SETTING_VMQ_DISABLED_REGISTRY_VALUE.ToString()))
            {

                if (szInput_Name != null || Input_Adapter != null)
                    WriteError(new ErrorRecord(new Exception(OutputMessages.VMQRequired), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Adapter));

                return;
            }

            //Ok this is a little weird.  wmi stores all of the device settings in one instance per setting.  
            //  Only RegistryKeyword and CurrentValue will be the correct values, the array that will be returned from Wql Query
            //  will be an array of RegistryKeyword, and another array of CurrentValues.  This means the RegistryKeyword will point to a seperate
            //  array than the current value.  We need to match them back up so we can display the right data.
            //  This is the job of this section of code.
            String whereClause = IntelNetQueryObject.WQLWhereFormat(new string[] { "ParentId" }, new string[] { Adapter.CimInstanceProperties["DeviceID"].Value.ToString() }, new string[] { "=" });
            // All settings of the adapter are read once here and reused by both the VMQ and the
            // SR-IOV sections.
            CimInstance[] VirtualStats = IntelNetQueryObject.WQLSelectQuery("IANet_AdapterSetting", whereClause, -1);

            string[] vport_names_temp = new String[0];
            // If several settings share a Caption, the last one wins. If none matches, the array
            // stays empty and no rows are written.
            foreach (CimInstance VirtualStat in VirtualStats)
            {
                if (VirtualStat.CimInstanceProperties["Caption"].Value.ToString().Equals("VMQ_QueueID"))
                {
                    vport_names_temp = (string[])VirtualStat.CimInstanceProperties["CurrentValues"].Value;
                }
            }

            string[] cpu_ids = new String[0];
            foreach (CimInstance VirtualStat in VirtualStats)
            {
                if (VirtualStat.CimInstanceProperties["Caption"].Value.ToString().Equals("VMQ_CPUID"))
                {
                    cpu_ids = (string[])VirtualStat.CimInstanceProperties["CurrentValues"].Value;
                }
            }
            string[] rx_packets = new String[0];
            foreach (CimInstance VirtualStat in VirtualStats)
            {
                if (VirtualStat.CimInstanceProperties["Caption"].Value.ToString().Equals("VMQ_RxPackets"))
                {
                    rx_packets = (string[])VirtualStat.CimInstanceProperties["CurrentValues"].Value;
                }
            }
            string[] tx_packets = new String[0];
            foreach (CimInstance VirtualStat in VirtualStats)
            {
                if (VirtualStat.CimInstanceProperties["Caption"].Value.ToString().Equals("VMQ_TxPackets"))
                {
                    tx_packets = (string[])VirtualStat.CimInstanceProperties["CurrentValues"].Value;
                }
            }

            // Casting a null CurrentValues yields null, hence this check.
            if (vport_names_temp != null)
            {
                for (int i = 0; i < vport_names_temp.Length; i++)
                {
                    VirtualizationStats VMQStats = new VirtualizationStats();

                    VMQStats.AdapterName = Adapter.CimInstanceProperties["Name"].Value;
                    VMQStats.VportID = vport_names_temp[i];

                    // Queue id "0" is labelled as the default queue. Every other id is labelled
                    // VMQ.
                    if (VMQStats.VportID.Equals("0"))
                        VMQStats.Type = OutputMessages.Default;
                    else
                        VMQStats.Type = "VMQ";

                    // The queue, CPU, Rx and Tx arrays are parallel: index i in each describes the
                    // same queue. They must be at least as long as the queue id array. Example:
                    // QueueID {"0","3"} and CPUID {"1","5"} give a default queue on CPU 1 and a
                    // VMQ queue 3 on CPU 5.
                    VMQStats.CPUID = cpu_ids[i];
                    VMQStats.RxPackets = rx_packets[i];
                    VMQStats.TxPackets = tx_packets[i];

                    WriteObject(VMQStats, true);
                }
            }


            // The same where object is refilled for the *SRIOV lookup, so all four arrays are
            // replaced together.
            localWhereObject.WhereProp = new string[] { "ParentId", "RegistryKeyword" };
            localWhereObject.WhereValue = new string[] { Adapter.CimInstanceProperties["DeviceID"].Value.ToString(), "*SRIOV" };
            localWhereObject.WhereOp = new string[] { "=", "=" };
            localWhereObject.WhereComboOp = new string[] { "AND" };

            CimInstance SR_IOVstate = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_AdapterSetting", IntelNetQueryObject.WQLWhereFormat(localWhereObject), -1));
            // SR-IOV being absent or disabled is not an error here. The VMQ rows already written
            // stand.
            if ((SR_IOVstate == null) ||
                (SR_IOVstate.CimInstanceProperties["CurrentValue"].Value.ToString() == Constants.ADAPTER_SETTING_SRIOV_DISABLED_REGISTRY_VALUE.ToString()))
            {
                return;
            }

            //Ok this is a little weird.  wmi stores all of the device settings in one instance per setting.  
            //  Only RegistryKeyword and CurrentValue will be the correct values, the array that will be returned from Wql Query
            //  will be an array of RegistryKeyword, and another array of CurrentValues.  This means the RegistryKeyword will point to a seperate
            //  array than the current value.  We need to match them back up so we can display the right data.
            //  This is the job of this section of code.
            string[] sriov_vport_names = new String[0];
            // SR-IOV arrays come from the VirtualStats already fetched above, not from a new
            // query.
            foreach (CimInstance VirtualStat in VirtualStats)
            {
                if (VirtualStat.CimInstanceProperties["Caption"].Value.ToString().Equals("SRIOV_QueueID"))
                {
                    sriov_vport_names = (string[])VirtualStat.CimInstanceProperties["CurrentValues"].Value;
                }
            }
            String[] sriov_rx_packets = new String[0];
            foreach (CimInstance VirtualStat in VirtualStats)
            {
                if (VirtualStat.CimInstanceProperties["Caption"].Value.ToString().Equals("SRIOV_RxPackets"))
                {
                    sriov_rx_packets = (string[])VirtualStat.CimInstanceProperties["CurrentValues"].Value;
                }
            }
            string[] sriov_tx_packets = new String[0];
            foreach (CimInstance VirtualStat in VirtualStats)
            {
                if (VirtualStat.CimInstanceProperties["Caption"].Value.ToString().Equals("SRIOV_TxPackets"))
                {
                    sriov_tx_packets = (string[])VirtualStat.CimInstanceProperties["CurrentValues"].Value;
                }
            }

            if (sriov_vport_names != null)
            {
                //Go Through All of SR-IOV Queue ID (vport ids that start at 1.. if we are not in max sriov mode, we
                //  will only get 0 and 1)
                for (int i = 1; i < sriov_vport_names.Length; i++)
                {
                    // Index 0 of the SR-IOV arrays is never output because the loop starts at 1.
                    // The Rx and Tx arrays must be as long as the queue id array.
                    VirtualizationStats SRIOVStats = new VirtualizationStats();

                    SRIOVStats.AdapterName = Adapter.CimInstanceProperties["Name"].Value;
                    SRIOVStats.VportID = sriov_vport_names[i];

                    if (SRIOVStats.VportID.Equals("0"))
                        SRIOVStats.Type = OutputMessages.Default;
                    else
                        SRIOVStats.Type = "SR-IOV";

                    // No CPU id array is read for SR-IOV queues, so a fixed "VCPU" label is
                    // written.
                    SRIOVStats.CPUID = "VCPU";
                    SRIOVStats.RxPackets = sriov_rx_packets[i];
                    SRIOVStats.TxPackets = sriov_tx_packets[i];

                    WriteObject(SRIOVStats, true);
                }
            }
        }

        /// <summary>
        /// Determine whether any of the parameters passed to us conflict.
        /// </summary>
        protected void CheckForConflictingParameters()
        {
            // Using Name and Adapter together ends the whole command with a terminating exception
            // rather than a per-adapter error.
            if (!CommonCode.MutuallyExclusive(false, szInput_Name, Input_Adapter))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }

        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();

            // Adapters are resolved only after the conflict check has passed.
            AdapterList = IntelNetQueryObject.GetAdapterObjects(this, true, szInput_Name, Input_Adapter);
        }
    }
}
