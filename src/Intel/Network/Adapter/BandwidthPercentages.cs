using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Management.Infrastructure;


namespace Intel.Network.Adapter
{
    /// <summary>
    /// Reads partition bandwidth for each selected port. With NicPartitionView it writes every
    /// partition of a port, once per port number; otherwise it writes only the partition whose
    /// DeviceGuid matches the port's DeviceID.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "IntelNetAdapterBandwidthPercentages", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class GetIntelNetAdapterBandwidthPercentages : PSCmdlet
    {
        private CimInstance[] Input_Piped_Adapters;
        private List<CimInstance> AdapterList = new List<CimInstance>();
        private List<CimInstance> ThirdPartyAdapterList = new List<CimInstance>();
        /// <summary>
        /// This field is kept across ProcessRecord calls, so a port number already written in
        /// partition view is skipped for later pipeline records too. Ports that share a number show
        /// their partitions only once.
        /// </summary>
        private List<short> PortDisplayList = new List<short>();
        private IntelNetWMIQuery IntelNetQueryObject = null;
        private string[] szInput_Name = null;
        private bool bInput_PartitionView = false;

        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Adapter
        {
            get { return Input_Piped_Adapters; }
            set { Input_Piped_Adapters = value; }
        }
        [Parameter(ValueFromPipeline = false, Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public string[] Name
        {
            get { return szInput_Name; }
            set { szInput_Name = value; }
        }

        [Parameter(ValueFromPipeline = false, Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public SwitchParameter NicPartitionView
        {
            get { return bInput_PartitionView; }
            set { bInput_PartitionView = value; }
        }

        // Overriding the BeginProcessing method to allow for the global settings (admin check and setting up the query object used
        // for processing
        protected override void BeginProcessing()
        {
            if (CommonCode.AdminCheck() == false)
            {
                throw new Exception(OutputMessages.InvalidPrivileges);
            }
            // Created once per invocation and reused for every pipeline record and port.
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        // overriding the ProcessRecord method to allow for cmdlet pipeline processing
        protected override void ProcessRecord()
        {
            // Runs once per pipeline record, so the parameter check, adapter lookup and state
            // filtering are repeated for each piped input.
            SetCommonVariablesAndCheckForConflicts();

            foreach (CimInstance CurrentPort in AdapterList)
            {
                CimInstance StopMessage = null;
                CimMethodParametersCollection inParams = null;
                try
                {
                    CimInstance NetService = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_NetService", null, -1));  // Grabbing the first service object - the method to retrieve partitions can be static, so using the first object we have works.

                    inParams = new CimMethodParametersCollection();
                    inParams.Add(CimMethodParameter.Create("szDeviceID", CurrentPort.CimInstanceProperties["DeviceID"].Value, CimFlags.In)); // This will give us the port device GUID of the xfd object we want

                    CimMethodResult AdapterBandwidthInfo = IntelNetQueryObject.InvokeMethod(NetService, "GetPartitionsForPort", inParams, -1);

                    // now we have the map to which partition id's are on which ports, but we want the bandwidthnfo as well.
                    //
                    // The major issue now is trying to find the partition objects for the specific device id from our current XFD object that we are processing
                    StopMessage = CommonCode.GetStopMessage(AdapterBandwidthInfo);

                    // The empty exception text is never shown. It only jumps to the catch, which
                    // reports the stop message's MessageText because StopMessage is already set.
                    if (StopMessage != null)
                    {
                        throw new Exception("");
                    }

                    // Partitions holds every partition on the physical port, not just this
                    // device's, so the non-partition view below must filter by DeviceGuid.
                    CimInstance[] AdapterPartitionList = (CimInstance[])(AdapterBandwidthInfo.OutParameters["Partitions"].Value);

                    if (bInput_PartitionView == true)
                    {
                        // The boxed PortNumber must be an Int16, or the unboxing throws and the
                        // port is reported through the FailedToGetBW error.
                        short PortNumber = (short)CurrentPort.CimInstanceProperties["PortNumber"].Value;

                        if (PortDisplayList.Contains(PortNumber) == false)
                        {
                            PortDisplayList.Add(PortNumber);
                            // With enumerate set to true, each partition goes down the pipeline as
                            // its own object.
                            WriteObject(AdapterPartitionList, true);
                        }

                    }
                    else
                    {
                        foreach (CimInstance CurrentPartition in AdapterPartitionList)
                        {
                            // string.Equals(object) matches only when DeviceID is a string with
                            // the same characters, compared case-sensitively. Only the first match
                            // is written, and nothing is written if none match.
                            if (CurrentPartition.CimInstanceProperties["DeviceGuid"].Value.ToString().Equals(CurrentPort.CimInstanceProperties["DeviceID"].Value))
                            {
                                WriteObject(CurrentPartition, true); // output a CimInstance of type IANet_NetNode that has the DeviceGuid property (so we know which 'device' we are getting partition info from, and the partition ID and max bandwidth percentage
                                break;
                            }
                        }
                    }
                }
                catch
                {
                    // Every failure in the try lands here, including CIM call errors. A non-null
                    // StopMessage means the provider refused the call, so its text is used instead
                    // of the generic message.
                    if (StopMessage != null)
                    {
                        WriteError(new ErrorRecord(new Exception(StopMessage.CimInstanceProperties["MessageText"].Value.ToString()), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, CurrentPort));
                    }
                    else 
                    {
                        WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.FailedToGetBW, CurrentPort.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, CurrentPort));
                    }

                } 
                finally
                {
                    if (inParams != null)
                    {
                        inParams.Dispose();
                    }
                    // Runs after every port, whether it succeeded or failed.
                    IntelNetQueryObject.CleanUp();
                }
            }
            PowerShellCommonCode.DisplayThirdPartyMessage(ThirdPartyAdapterList, this, true); // displaying third party message if dealing with that type of adapter
        }

        protected void CheckForConflictingParameters()
        {
            // Name and Adapter may not both be given. An exception thrown from ProcessRecord ends
            // the whole cmdlet, not just the current record.
            if (CommonCode.MutuallyExclusive(false, szInput_Name, Input_Piped_Adapters) == false)
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }
        // This cmdlet doesn't require any interactive processing, so instead of having large amounts of repeated code, we can place all the preprocessing for the cmdlet into one method
        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();

            List<object> FailedAdapters = new List<object>();
            List<object> AdaptersInRecovery = new List<object>();
            List<object> AdaptersInSafeModeSystem = new List<object>();

            // Get the adapters we are going to be manipulating and create a list of the devices we cannot manipulate
            AdapterList = IntelNetQueryObject.GetAdapterObjects(true, FailedAdapters, szInput_Name, Input_Piped_Adapters);
            // Third-party adapters are taken out before the state checks, so they are never
            // queried here. They only get the message at the end of ProcessRecord.
            AdapterList = PowerShellCommonCode.RemoveAndGetThirdPartyAdapters(AdapterList, ThirdPartyAdapterList);

            foreach (object FailedWMIEntry in FailedAdapters)
            {
                WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToFindAdapter), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, FailedWMIEntry));
            }

            // Check some properties of the devices we have received in order to validate them for the current operation and report the ones that are invalid
            foreach (CimInstance CurrentPort in AdapterList)
            {
                long AdapterState = CommonCode.GetAdapterStateBitmask(IntelNetQueryObject, CurrentPort);

                // check if adapter is in recovery mode
                if ((AdapterState & Constants.NCS_ADAPTER_STATE_RECOVERY_MODE_BIT) == Constants.NCS_ADAPTER_STATE_RECOVERY_MODE_BIT)
                {
                    // Recovery mode skips the rollback and safe-mode checks, so such an adapter is
                    // reported once.
                    AdaptersInRecovery.Add(CurrentPort);
                    WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.DeviceInRecoveryMode, CurrentPort.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, CurrentPort));
                }
                else
                {
                    if ((AdapterState & Constants.NCS_ADAPTER_STATE_ROLLBACK_MODE_BIT) == Constants.NCS_ADAPTER_STATE_ROLLBACK_MODE_BIT)
                    {    // check if adapter is in rollback mode
                        // Rollback mode only warns, and the adapter stays in the list.
                        WriteWarning(OutputMessages.DeviceInRollbackMode);
                    }

                    // check if adapter is in safe mode
                    if ((AdapterState & Constants.NCS_ADAPTER_STATE_SAFE_MODE_BIT) == Constants.NCS_ADAPTER_STATE_SAFE_MODE_BIT)
                    {
                        AdaptersInSafeModeSystem.Add(CurrentPort);
                        WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.DeviceInSafeMode, CurrentPort.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, CurrentPort));
                    }
                }
            }
            // Removal waits until after the loop, because removing from AdapterList while
            // enumerating it would throw InvalidOperationException.
            foreach (CimInstance BadAdapter in AdaptersInSafeModeSystem)
            {
                AdapterList.Remove(BadAdapter);
            }
            foreach (CimInstance BadAdapter in AdaptersInRecovery)
            {
                AdapterList.Remove(BadAdapter);
            }
        }
    }




    /// <summary>
    /// Sets MaxBWPercent on the partition that matches each port, submits the whole port's
    /// partition list to be validated and stored, then reads the list back and writes the matching
    /// partition.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "IntelNetAdapterMaximumBandwidthPercentage", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class SetIntelNetAdapterMaximumBandwidthPercentage: PSCmdlet
    {
        private CimInstance[] Input_Piped_Adapters;
        private List<CimInstance> AdapterList = new List<CimInstance>();
        private List<CimInstance> ThirdPartyAdapterList = new List<CimInstance>();
        private IntelNetWMIQuery IntelNetQueryObject = null;
        private string[] szInput_Name = null;
        private int iInput_MaxBwPercent = 0;

        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Adapter
        {
            get { return Input_Piped_Adapters; }
            set { Input_Piped_Adapters = value; }
        }
        [Parameter(ValueFromPipeline = false, Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public string[] Name
        {
            get { return szInput_Name; }
            set { szInput_Name = value; }
        }
        /// <summary>
        /// Mandatory, so the initial 0 in the backing field is always replaced before ProcessRecord
        /// runs.
        /// </summary>
        [Parameter(ValueFromPipeline = false, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public int MaxBwPercent
        {
            get { return iInput_MaxBwPercent; }
            set { iInput_MaxBwPercent = value; }
        }

        // Overriding the BeginProcessing method to allow for the global settings (admin check and setting up the query object used
        // for processing
        protected override void BeginProcessing()
        {
            if (CommonCode.AdminCheck() == false)
            {
                throw new Exception(OutputMessages.InvalidPrivileges);
            }
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        // overriding the ProcessRecord method to allow for cmdlet pipeline processing
        protected override void ProcessRecord()
        {
            SetCommonVariablesAndCheckForConflicts();

            foreach (CimInstance CurrentPort in AdapterList)
            {
                CimInstance StopMessage = null;
                CimMethodParametersCollection inParams = null;
                try
                {
                    CimInstance NetService = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_NetService", null, -1));  // Grabbing the first service object - the method to retrieve partitions can be static, so using the first object we have works.

                    inParams = new CimMethodParametersCollection();
                    inParams.Add(CimMethodParameter.Create("szDeviceID", CurrentPort.CimInstanceProperties["DeviceID"].Value, CimFlags.In)); // This will give us the port device GUID of the xfd object we want

                    CimMethodResult AdapterBandwidthInfo = IntelNetQueryObject.InvokeMethod(NetService, "GetPartitionsForPort", inParams, -1);

                    // now we have the map to which partition id's are on which ports, but we want the bandwidthnfo as well.
                    //
                    // The major issue now is trying to find the partition objects for the specific device id from our current XFD object that we are processing
                    StopMessage = CommonCode.GetStopMessage(AdapterBandwidthInfo);

                    if (StopMessage != null)
                    {
                        throw new Exception("");
                    }

                    // This is the full partition list of the port. It is edited in place and sent
                    // back whole below.
                    CimInstance[] AdapterPartitionList = (CimInstance[])(AdapterBandwidthInfo.OutParameters["Partitions"].Value);

                    foreach(CimInstance CurrentPartition in AdapterPartitionList)
                    {
                        if(CurrentPartition.CimInstanceProperties["DeviceGuid"].Value.ToString().Equals(CurrentPort.CimInstanceProperties["DeviceID"].Value))
                        {
                            // Only the matching partition is changed. The other partitions go back
                            // with the values just read, and if nothing matches, the list is
                            // submitted unchanged.
                            CurrentPartition.CimInstanceProperties["MaxBWPercent"].Value = iInput_MaxBwPercent;
                            break;
                        }
                    }

                    // The first collection is disposed here because the finally block only
                    // disposes whichever collection inParams holds last.
                    inParams.Dispose();
                    inParams = new CimMethodParametersCollection();                    
                    // The CIM type is given explicitly for the instance array.
                    inParams.Add(CimMethodParameter.Create("partitions", AdapterPartitionList, CimType.InstanceArray, CimFlags.In));
                    inParams.Add(CimMethodParameter.Create("SetValuesOnNoError", Constants.SET_IGNORE_WARNINGS, CimFlags.In));

                    AdapterBandwidthInfo = IntelNetQueryObject.InvokeMethod(NetService, "ValidateAndSetBandwidthsForPort", inParams, -1);

                    // A stop message here means the new bandwidth was rejected. The catch adds
                    // extra help text for certain error codes.
                    StopMessage = CommonCode.GetStopMessage(AdapterBandwidthInfo);
                    if (StopMessage != null)
                    {
                        throw new Exception("");
                    }

                    // Warnings are written, but they do not fail the port.
                    GetInformativeMessages(AdapterBandwidthInfo, this);

                    inParams.Dispose();
                    inParams = new CimMethodParametersCollection();
                    inParams.Add(CimMethodParameter.Create("szDeviceID", CurrentPort.CimInstanceProperties["DeviceID"].Value, CimFlags.In)); // This will give us the port device GUID of the xfd object we want

                    // Reads the partitions again so the written object shows the values the
                    // provider stored, not the locally edited copy.
                    AdapterBandwidthInfo = IntelNetQueryObject.InvokeMethod(NetService, "GetPartitionsForPort", inParams, -1);
                    AdapterPartitionList = (CimInstance[])(AdapterBandwidthInfo.OutParameters["Partitions"].Value);

                    foreach (CimInstance CurrentPartition in AdapterPartitionList)
                    {
                        if (CurrentPartition.CimInstanceProperties["DeviceGuid"].Value.ToString().Equals(CurrentPort.CimInstanceProperties["DeviceID"].Value))
                        {
                            WriteObject(CurrentPartition, true); // output a CimInstance of type IANet_NetNode that has the DeviceGuid property (so we know which 'device' we are getting partition info from, and the partition ID and max bandwidth percentage
                            break;
                        }
                    }
                    
                }
                catch
                {
                    if (StopMessage != null)
                    {
                        string ExtraMessage = AppendAnyExtraMessages(StopMessage);

                        // The error's target object is the requested percentage, not the port.
                        WriteError(new ErrorRecord(new Exception(ExtraMessage), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, iInput_MaxBwPercent));
                    }
                    else
                    {
                        WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.FailedToSetBW, CurrentPort.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, iInput_MaxBwPercent));
                    }

                }
				finally
				{
					if (inParams != null)
					{
						inParams.Dispose();
					}
					IntelNetQueryObject.CleanUp();
				}
            }
            // Runs once per record, after all ports.
            PowerShellCommonCode.DisplayThirdPartyMessage(ThirdPartyAdapterList, this, false); // only displaying the third party message if dealing with third party adapter
        }

        /// <summary>
        /// Writes each entry of the WarningMessages out parameter as a cmdlet warning. A null array
        /// means there is nothing to write.
        /// </summary>
        public static void GetInformativeMessages(CimMethodResult MethodResult, Cmdlet cmdlet)
        {
            CimInstance[] AdapterWarningMessages = (CimInstance[])(MethodResult.OutParameters["WarningMessages"].Value);

            if (AdapterWarningMessages == null) 
            {
                return;
            }

            foreach (CimInstance CurrentWarning in AdapterWarningMessages)
            {
                cmdlet.WriteWarning(CurrentWarning.CimInstanceProperties["MessageText"].Value.ToString());
            }
        }
        /// <summary>
        /// Returns the stop message text. For the three listed error codes it appends a pointer to
        /// the Get cmdlet's help. ErrorCode must arrive boxed as UInt32, or the cast throws from
        /// inside the catch.
        /// </summary>
        protected string AppendAnyExtraMessages(CimInstance ciStopMessage)
        {
            string szErrorDescription = ciStopMessage.CimInstanceProperties["MessageText"].Value.ToString();
            uint ErrorCode = (uint)ciStopMessage.CimInstanceProperties["ErrorCode"].Value;
            switch (ErrorCode)
            {
                case Constants.SETTINGS_SPEED_DUPLEX_NPAR_MAX_RULES:
                case Constants.SETTINGS_NPAR_MAX_BW_ADJUSTED:
                case Constants.SETTINGS_SPEED_DUPLEX_NPAR_MIN_RULES:
                    szErrorDescription += " " + OutputMessages.SeeGetBwHelp;
                    break;
            }
            return szErrorDescription;
        }
        
 
        protected void CheckForConflictingParameters()
        {
            // The Get cmdlets pass false here; this one passes true.
            if (CommonCode.MutuallyExclusive(true, szInput_Name, Input_Piped_Adapters) == false)
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }
        // This cmdlet doesn't require any interactive processing, so instead of having large amounts of repeated code, we can place all the preprocessing for the cmdlet into one method
        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();

            List<object> FailedAdapters = new List<object>();
            List<object> AdaptersInRecovery = new List<object>();
            List<object> AdaptersInSafeModeSystem = new List<object>();

            // Get the adapters we are going to be manipulating and create a list of the devices we cannot manipulate
            AdapterList = IntelNetQueryObject.GetAdapterObjects(false, FailedAdapters, szInput_Name, Input_Piped_Adapters);
            // Third-party adapters are set aside before the state checks and only receive the
            // message at the end of ProcessRecord.
            AdapterList = PowerShellCommonCode.RemoveAndGetThirdPartyAdapters(AdapterList, ThirdPartyAdapterList);

            foreach (object FailedWMIEntry in FailedAdapters)
            {
                WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToFindAdapter), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, FailedWMIEntry));
            }

            // Check some properties of the devices we have received in order to validate them for the current operation and report the ones that are invalid
            foreach (CimInstance CurrentPort in AdapterList)
            {
                // Each state is a flag in one bitmask, so an adapter can be in several states at
                // once.
                long AdapterState = CommonCode.GetAdapterStateBitmask(IntelNetQueryObject, CurrentPort);

                // check if adapter is in recovery mode
                if ((AdapterState & Constants.NCS_ADAPTER_STATE_RECOVERY_MODE_BIT) == Constants.NCS_ADAPTER_STATE_RECOVERY_MODE_BIT)
                {
                    AdaptersInRecovery.Add(CurrentPort);
                    WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.DeviceInRecoveryMode, CurrentPort.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, CurrentPort));
                }
                else
                {
                    if ((AdapterState & Constants.NCS_ADAPTER_STATE_ROLLBACK_MODE_BIT) == Constants.NCS_ADAPTER_STATE_ROLLBACK_MODE_BIT)
                    {    // check if adapter is in rollback mode
                        WriteWarning(OutputMessages.DeviceInRollbackMode);
                    }

                    // check if adapter is in safe mode
                    if ((AdapterState & Constants.NCS_ADAPTER_STATE_SAFE_MODE_BIT) == Constants.NCS_ADAPTER_STATE_SAFE_MODE_BIT)
                    {
                        AdaptersInSafeModeSystem.Add(CurrentPort);
                        WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.DeviceInSafeMode, CurrentPort.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, CurrentPort));
                    }
                }
            }
            // Removal waits until after the loop, because changing AdapterList while enumerating
            // it would throw.
            foreach (CimInstance BadAdapter in AdaptersInSafeModeSystem)
            {
                AdapterList.Remove(BadAdapter);
            }
            foreach (CimInstance BadAdapter in AdaptersInRecovery)
            {
                AdapterList.Remove(BadAdapter);
            }
        }
    }
}
