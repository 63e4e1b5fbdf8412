/*
 * Three PowerShell cmdlets drive the adapter management provider in the root\intelncs2 CIM
 * namespace: one blinks an adapter for a number of seconds, one reads bandwidth partitions for
 * adapters, and one writes a maximum bandwidth percentage. Each cmdlet calls CommonCode.AdminCheck
 * and builds its IntelNetWMIQuery in BeginProcessing, then uses that query object in every
 * ProcessRecord call. ProcessRecord first checks that the Name and Adapter inputs don't conflict,
 * then resolves them to adapter instances through the query object. It then invokes provider
 * methods on those instances and calls CleanUp in a finally block, so the query object is reset
 * after each adapter or record.
 */
namespace Intel.PowerShell.Network.Adapter
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Management.Automation;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Threading;
    using Microsoft.Management.Infrastructure;

    //This cmdlet uses CimInstance directly because Tests aren't specific to software features.
    #region CmdletTest
        [Cmdlet(VerbsDiagnostic.Test, "IntelNetIdentifyAdapter", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
        internal class TestIntelNetIdentifyAdapter : PSCmdlet
        {
            /// <summary>
            /// Set again on every ProcessRecord call from the Name or piped Adapter input, so it
            /// always holds the adapter for the current pipeline record.
            /// </summary>
            private CimInstance ciAdapter = null;
            private IntelNetWMIQuery IntelNetQueryObject = null;
            private string szInput_Name = null;
            /// <summary>
            /// Defaults to 0 when -Seconds is omitted, which the 1 to 120 range check in
            /// ProcessRecord rejects, so the parameter is required in practice.
            /// </summary>
            private UInt16 iInput_Seconds = 0;

            /// <summary>
            /// Backing field for the piped adapter; together with szInput_Name it is passed to the
            /// mutual-exclusion check and then to the adapter lookup.
            /// </summary>
            private CimInstance Input_Piped_Adapters = null;
            [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
            [ValidateNotNullOrEmpty]
            public CimInstance Adapter
            {
                get { return Input_Piped_Adapters; }
                set { Input_Piped_Adapters = value; }
            }

            [Parameter(Mandatory = false, ValueFromPipeline = false)]
            [ValidateNotNullOrEmpty]
            public string Name
            {
                get { return szInput_Name; }
                set { szInput_Name = value; }
            }

            [Parameter(Mandatory = false, ValueFromPipeline = false)]
            [ValidateNotNullOrEmpty]
            public UInt16 Seconds
            {
                get { return iInput_Seconds; }
                set { iInput_Seconds = value; }
            }

            protected override void BeginProcessing()
            {
                CommonCode.AdminCheck(); // Check if PowerShell is elevated

                // Created once per invocation and reused for every pipeline record; ProcessRecord
                // depends on it being set here.
                IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
            }

            protected override void ProcessRecord()
            {
                // Must run before any check below, because each later step reads the ciAdapter it
                // assigns.
                SetCommonVariablesAndCheckForConflicts();

                if (CommonCode.IsDisabled(ciAdapter) == true) // Check that NIC is enabled
                {
                    WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.CannotRunTest, ciAdapter.CimInstanceProperties["Name"].Value)), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, ciAdapter));
                    return;
                }

                // Both this check and the disabled check write a non-terminating error and return,
                // so a disabled or low-power adapter is reported before the Seconds value is
                // validated.
                if (CommonCode.IsLowPower(ciAdapter.CimInstanceProperties["DeviceID"].Value.ToString(), IntelNetQueryObject) == true)
                {
                    WriteError(new ErrorRecord(new Exception(OutputMessages.DeviceLowPower), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, this.Adapter));
                    return;
                }

                // These two throws happen outside the try block, so they terminate the cmdlet
                // instead of writing a per-record error. For example, Seconds 0 or 121 fails here,
                // while 1 and 120 pass.
                if ((iInput_Seconds < 1) || (iInput_Seconds > 120))
                {
                    throw new Exception(String.Format(OutputMessages.InvalidParamter, "Seconds", "integer"));
                }

                if (CommonCode.IsCapabilityPresent(ciAdapter, Constants.SUPPORTS_IDENTIFY_ADAPTER) == false) // Check that NIC has Identify adapter capability present.
                {
                    throw new Exception(OutputMessages.UnsupportedTest);
                }

                try
                {
                    //Turn on identification (such as led blink)
                    CimMethodParametersCollection mipInParams = new CimMethodParametersCollection();
                    // The provider receives the second count with the call, and the cmdlet then
                    // waits that long itself before turning identification off.
                    mipInParams.Add(CimMethodParameter.Create("nSeconds", iInput_Seconds, CimFlags.In));
                    // First call turns identification on. If it throws, the catch block runs and
                    // the turn-off call below is skipped.
                    IntelNetQueryObject.InvokeMethod(ciAdapter, "IdentifyAdapter", mipInParams);

                    //Sleep for that second count
                    System.Threading.Thread.Sleep(iInput_Seconds * 1000);

                    //Turn off identification
                    mipInParams.Dispose();
                    // A fresh parameter collection replaces the disposed one, because the second
                    // call needs nSeconds set to zero.
                    mipInParams = new CimMethodParametersCollection();
                    // The cast keeps nSeconds typed as UInt16, matching the first call, rather
                    // than passing the literal as an Int32.
                    mipInParams.Add(CimMethodParameter.Create("nSeconds", (UInt16)0, CimFlags.In));
                    IntelNetQueryObject.InvokeMethod(ciAdapter, "IdentifyAdapter", mipInParams);
                }
                catch (Exception ex)
                {
                    // The raw exception text goes only to the host console. The error record below
                    // carries the generic failure message with the adapter name.
                    Console.WriteLine(ex.Message);
                    WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.FailedToRunTest, ciAdapter.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, ciAdapter));
                }
                finally
                {
                    // Runs after success or failure, so the query object is reset before the next
                    // pipeline record uses it.
                    IntelNetQueryObject.CleanUp();
                }
            }

            protected void CheckForConflictingParameters()
            {
                // The same check is repeated on every record, because piped values arrive per
                // record.
                if (CommonCode.MutuallyExclusive(false, szInput_Name, Input_Piped_Adapters) == false)
                {
                    throw new Exception(OutputMessages.InvalidParameterSet);
                }
            }

            protected void SetCommonVariablesAndCheckForConflicts()
            {
                CheckForConflictingParameters();
                ciAdapter = IntelNetQueryObject.GetAdapterObject(this,true,szInput_Name, Input_Piped_Adapters);
            }
        }
    #endregion

    #region CmdletTest
    /// <summary>
    /// Unlike the identify cmdlet, this one takes arrays of names or adapters and loops over every
    /// resolved adapter, writing one error per failing adapter instead of stopping.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "IntelNetAdapterBandwidthPercentages", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    internal class GetIntelNetAdapterBandwidthPercentages : PSCmdlet
    {
        /// <summary>
        /// Replaced wholesale on each ProcessRecord call by the lookup result.
        /// </summary>
        private List<CimInstance> AdapterList = new List<CimInstance>();
        /// <summary>
        /// Kept for the whole invocation, across records and adapters, so partition view writes
        /// each port's partitions once. For example, two selected adapters on port 0 produce one
        /// set of port-0 partitions: the second adapter finds 0 already in the list and writes
        /// nothing.
        /// </summary>
        private List<Int16> PortDisplayList = new List<Int16>();
        private IntelNetWMIQuery IntelNetQueryObject = null;
        private string[] szInput_Name = null;
        private Boolean bInput_PartitionView = false;

        private CimInstance[] Input_Piped_Adapters = null;
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Adapter
        {
            get { return Input_Piped_Adapters; }
            set { Input_Piped_Adapters = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string[] Name
        {
            get { return szInput_Name; }
            set { szInput_Name = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public SwitchParameter NicPartitionView
        {
            get { return bInput_PartitionView; }
            set { bInput_PartitionView = value; }
        }

        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck(); // Check if PowerShell is elevated

            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        protected override void ProcessRecord()
        {
            SetCommonVariablesAndCheckForConflicts();

            foreach (CimInstance ciAdapter in AdapterList)
            {
                // Reset for each adapter so the catch block never reports a stop message left over
                // from the previous adapter.
                CimInstance ciStopMessage = null;

                try
                {
                    //Get the net service CimInstance
                    CimInstance ciNetService = CommonCode.First<CimInstance>(IntelNetQueryObject.WQLSelectQuery("IANet_NetService")); //Don't bind trough the feature since this is a device wide message.
                    CimMethodParametersCollection mipInParams = new CimMethodParametersCollection();
                    mipInParams.Add(CimMethodParameter.Create("szDeviceID", ciAdapter.CimInstanceProperties["DeviceID"].Value, CimFlags.In));
                    // The query goes to the net service instance and is keyed by the adapter's
                    // DeviceID. It returns every partition on that adapter's port, not just the
                    // adapter itself.
                    CimMethodResult cmrResult = IntelNetQueryObject.InvokeMethod(ciNetService, "GetPartitionsForPort", mipInParams);

                    ciStopMessage = CommonCode.GetStopMessage(cmrResult);
                    if (ciStopMessage != null)
                    {
                        // The catch block ignores the exception object and decides what to report
                        // from ciStopMessage.
                        throw new Exception(""); // Jump to the default catch error method, and output the message.
                    }

                    // An exception from this cast or from a missing out parameter lands in the
                    // generic FailedToGetBW branch of the catch block.
                    CimInstance[] Partitions = (CimInstance[])cmrResult.OutParameters["Partitions"].Value;

                    if (bInput_PartitionView)
                    {
                        Int16 iPortNumber = (Int16)ciAdapter.CimInstanceProperties["PortNumber"].Value;

                        if (!PortDisplayList.Contains(iPortNumber))
                        {
                            PortDisplayList.Add(iPortNumber);

                            // Passing true enumerates the array, so each partition goes down the
                            // pipeline as its own object.
                            WriteObject(Partitions, true);
                        }
                    }
                    else
                    {
                        foreach (CimInstance Partition in Partitions)
                        {
                            // Matches partition and adapter by comparing DeviceGuid with DeviceID
                            // as strings. If no partition matches, nothing is written and no error
                            // is raised for that adapter.
                            if (Partition.CimInstanceProperties["DeviceGuid"].Value.ToString().Equals(ciAdapter.CimInstanceProperties["DeviceID"].Value.ToString()))
                            {
                                WriteObject(Partition, true);
                                break;
                            }
                        }
                    }
                }
                catch
                {
                    // A provider stop message is shown with its own text; any other failure gets
                    // the generic message naming the adapter.
                    if (ciStopMessage != null)
                    {
                        WriteError(new ErrorRecord(new Exception(ciStopMessage.CimInstanceProperties["MessageText"].Value.ToString()), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, ciAdapter));
                    }
                    else
                    {
                        WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.FailedToGetBW, ciAdapter.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, ciAdapter));
                    }
                }
                finally
                {
                    // Called once per adapter inside the loop, not once per record.
                    IntelNetQueryObject.CleanUp();
                }
            }
        }

        protected void CheckForConflictingParameters()
        {
            if (CommonCode.MutuallyExclusive(false, szInput_Name, Input_Piped_Adapters) == false)
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }

        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();
            // The adapter lookup receives true here, while the set cmdlet passes false.
            AdapterList = IntelNetQueryObject.GetAdapterObjects(this, true, szInput_Name, Input_Piped_Adapters);
        }
    }
    #endregion

    #region CmdletTest
    [Cmdlet(VerbsCommon.Set, "IntelNetAdapterMaximumBandwidthPercentage", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    internal class SetIntelNetAdapterMaximumBandwidthPercentage : PSCmdlet
    {
        private List<CimInstance> AdapterList = new List<CimInstance>();
        private IntelNetWMIQuery IntelNetQueryObject = null;
        private string[] szInput_Name = null;
        /// <summary>
        /// Given no range check in this cmdlet; whatever integer is supplied is written to the
        /// partition and left to the provider's validation call to accept or reject.
        /// </summary>
        int iInput_MaxBwPercent = 0;

        private CimInstance[] Input_Piped_Adapters = null;
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public CimInstance[] Adapter
        {
            get { return Input_Piped_Adapters; }
            set { Input_Piped_Adapters = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string[] Name
        {
            get { return szInput_Name; }
            set { szInput_Name = value; }
        }

        [Parameter(Mandatory = true, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public int MaxBwPercent
        {
            get { return iInput_MaxBwPercent; }
            set { iInput_MaxBwPercent = value; }
        }

        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck(); // Check if PowerShell is elevated

            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        protected override void ProcessRecord()
        {
            SetCommonVariablesAndCheckForConflicts();

            foreach (CimInstance ciAdapter in AdapterList)
            {
                CimInstance ciStopMessage = null;

                try
                {
                    //Get the net service CimInstance
                    CimInstance ciNetService = CommonCode.First<CimInstance>(IntelNetQueryObject.WQLSelectQuery("IANet_NetService")); //Don't bind trough the feature since this is a device wide message.
                    CimMethodParametersCollection mipInParams = new CimMethodParametersCollection();
                    mipInParams.Add(CimMethodParameter.Create("szDeviceID", ciAdapter.CimInstanceProperties["DeviceID"].Value, CimFlags.In));
                    // The set needs the full partition list for the port, because the save call
                    // below takes all partitions together, not just the one being changed.
                    CimMethodResult cmrResult = IntelNetQueryObject.InvokeMethod(ciNetService, "GetPartitionsForPort", mipInParams);

                    // Check the call to make sure there wasn't a stop error.
                    ciStopMessage = CommonCode.GetStopMessage(cmrResult);
                    if (ciStopMessage != null)
                    {
                        throw new Exception(""); // Jump to the default catch error method, and output the message.
                    }

                    //Get the list of partitions.
                    CimInstance[] Partitions = (CimInstance[])cmrResult.OutParameters["Partitions"].Value;

                    //Edit the matching partition and then attempt to save it back. This may throw a stop error, but catch it down a little further.
                    foreach (CimInstance Partition in Partitions)
                    {
                        if (Partition.CimInstanceProperties["DeviceGuid"].Value.ToString().Equals(ciAdapter.CimInstanceProperties["DeviceID"].Value.ToString()))
                        {
                            // Only the first partition whose DeviceGuid matches the adapter is
                            // changed. If none matches, the unchanged array is still sent to the
                            // save call.
                            Partition.CimInstanceProperties["MaxBWPercent"].Value = iInput_MaxBwPercent;
                            break;
                        }
                    }

                    //Save the updated Partitions with the new information.
                    mipInParams.Dispose();
                    mipInParams = new CimMethodParametersCollection();
                    // The explicit InstanceArray type is given because the value is an array of
                    // instances rather than a scalar.
                    mipInParams.Add(CimMethodParameter.Create("partitions", Partitions, CimType.InstanceArray, CimFlags.In));
                    mipInParams.Add(CimMethodParameter.Create("SetValuesOnNoError", Constants.SET_IGNORE_WARNINGS, CimFlags.In));
                    // This call validates and saves the whole partition set. A stop message from
                    // it replaces the one from the first call in ciStopMessage, and is reported
                    // with the help hint added.
                    cmrResult = IntelNetQueryObject.InvokeMethod(ciNetService, "ValidateAndSetBandwidthsForPort", mipInParams);

                    // Check the call to make sure there wasn't a stop error.
                    ciStopMessage = CommonCode.GetStopMessage(cmrResult);
                    if (ciStopMessage != null)
                    {
                        throw new Exception(""); // Jump to the default catch error method, and output the message.
                    }

                    // Get the informative message and forward it to the user.
                    CommonCode.GetInformativeMessages(cmrResult, this);

                    //Pull the partitions again to return the stored values
                    mipInParams.Dispose();
                    mipInParams = new CimMethodParametersCollection();
                    mipInParams.Add(CimMethodParameter.Create("szDeviceID", ciAdapter.CimInstanceProperties["DeviceID"].Value, CimFlags.In));
                    // The read-back result is not checked for a stop message. Any exception from
                    // this call or the cast falls into the generic FailedToSetBW branch, even
                    // though the save above has already completed.
                    cmrResult = IntelNetQueryObject.InvokeMethod(ciNetService, "GetPartitionsForPort", mipInParams);
                    Partitions = (CimInstance[])cmrResult.OutParameters["Partitions"].Value;

                    foreach (CimInstance Partition in Partitions)
                    {
                        if (Partition.CimInstanceProperties["DeviceGuid"].Value.ToString().Equals(ciAdapter.CimInstanceProperties["DeviceID"].Value.ToString()))
                        {
                            // The object returned is the stored state as re-read from the
                            // provider, which may differ from the requested percentage.
                            WriteObject(Partition, true); //Return the data for the partition that was changed
                            break;
                        }
                    }
                }
                catch
                {
                    if (ciStopMessage != null)
                    {
                        string szErrorMessage = AppendAnyExtraMessages(ciStopMessage);
                        // The error record's target object is the requested percentage, not the
                        // adapter.
                        WriteError(new ErrorRecord(new Exception(szErrorMessage), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, iInput_MaxBwPercent));
                    }
                    else
                    {
                    WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.FailedToSetBW, ciAdapter.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, iInput_MaxBwPercent));
                    }
                }
                finally
                {
                    IntelNetQueryObject.CleanUp();
                }
            } //foreach (CimInstance ciAdapter in AdapterList)
        }

        /// <summary>
        /// Builds the error text from the stop message's MessageText. For the three NPAR bandwidth
        /// rule codes it appends a space and a pointer to the get cmdlet's help. For example, the
        /// max-bandwidth-adjusted code yields the provider text followed by SeeGetBwHelp, while any
        /// other code returns the text unchanged.
        /// </summary>
        protected string AppendAnyExtraMessages(CimInstance ciStopMessage)
        {
            string szMessageToReturn = ciStopMessage.CimInstanceProperties["MessageText"].Value.ToString();

            //Add any special message to the error from this cmdlets help file and append it to the end.
            switch((UInt32)ciStopMessage.CimInstanceProperties["ErrorCode"].Value)
            {
                // Unboxing requires ErrorCode to be held as UInt32. Any other stored type throws
                // here, inside the caller's catch block.
                case Constants.SETTINGS_SPEED_DUPLEX_NPAR_MAX_RULES:
                case Constants.SETTINGS_NPAR_MAX_BW_ADJUSTED:
                case Constants.SETTINGS_SPEED_DUPLEX_NPAR_MIN_RULES:
                {
                    szMessageToReturn += " " + OutputMessages.SeeGetBwHelp;
                    break;
                }
                default:
                {
                    break;
                }
            }
            
            return szMessageToReturn;
        }

        protected void CheckForConflictingParameters()
        {
            // Passes true where the other two cmdlets pass false to the same check.
            if (CommonCode.MutuallyExclusive(true, szInput_Name, Input_Piped_Adapters) == false)
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }

        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();
            // Passes false to the adapter lookup where the get cmdlet passes true.
            AdapterList = IntelNetQueryObject.GetAdapterObjects(this, false, szInput_Name, Input_Piped_Adapters);
        }
    }
    #endregion
}
