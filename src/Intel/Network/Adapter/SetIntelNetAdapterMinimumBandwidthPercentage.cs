/*
 * Sets each NIC partition's minimum bandwidth percentage on one Intel adapter through the provider
 * in the root\intelncs2 namespace. BeginProcessing checks admin rights and creates the query
 * object. ProcessRecord resolves the adapter chosen by -Name or the piped -Adapter, and drops it
 * when it is third-party or in recovery or safe mode. It then reads the port's partitions and
 * rejects partition parameters beyond their count. It writes a MinBWPercent for every partition,
 * asks the provider to validate and apply them, relays provider warnings, and outputs the
 * partitions read back afterwards; provider stop messages become PowerShell errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.IO;
using System.Security;
using System.Management;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;

namespace Intel.Network.Adapter
{
    #region Set-IntelNetAdapterMinimumBandwidthPercentage

    [Cmdlet(VerbsCommon.Set, "IntelNetAdapterMinimumBandwidthPercentage", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class SetIntelNetAdapterMinimumBandwidthPercentage : PSCmdlet
    {
        #region Variables
        /// <summary>
        /// The single adapter this record works on; set by SetCommonVariablesAndCheckForConflicts
        /// and left null when nothing may be changed.
        /// </summary>
        private CimInstance ciAdapter = null;
        /// <summary>
        /// Filled by RemoveAndGetThirdPartyAdapters and passed to DisplayThirdPartyMessage when the
        /// adapter is dropped.
        /// </summary>
        private List<CimInstance> ThirdPartyAdapterList = new List<CimInstance>();
        private IntelNetWMIQuery IntelNetQueryObject = null;
        string szInput_Name = null;
        /// <summary>
        /// -1 marks a partition the caller did not pass; because -1 is also a legal int, passing -1
        /// explicitly behaves as if the parameter were omitted.
        /// </summary>
        int iInput_Partition1 = -1; // -1 == not set
        int iInput_Partition2 = -1; // -1 == not set
        int iInput_Partition3 = -1; // -1 == not set
        int iInput_Partition4 = -1; // -1 == not set
        int iInput_Partition5 = -1; // -1 == not set
        int iInput_Partition6 = -1; // -1 == not set
        int iInput_Partition7 = -1; // -1 == not set
        int iInput_Partition8 = -1; // -1 == not set
        #endregion
        #region Parameters
        #region Common
        CimInstance Input_Piped_Adapter;
        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public CimInstance Adapter { get { return Input_Piped_Adapter; } set { Input_Piped_Adapter = value; } }
        [Parameter(ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string Name { get { return this.szInput_Name; } set { this.szInput_Name = value; } }
        #endregion
        #region Cmdlet
        [Parameter(ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public int Partition1 { get { return this.iInput_Partition1; } set { this.iInput_Partition1 = value; } }
        [Parameter(ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public int Partition2 { get { return this.iInput_Partition2; } set { this.iInput_Partition2 = value; } }
        [Parameter(ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public int Partition3 { get { return this.iInput_Partition3; } set { this.iInput_Partition3 = value; } }
        [Parameter(ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public int Partition4 { get { return this.iInput_Partition4; } set { this.iInput_Partition4 = value; } }
        [Parameter(ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public int Partition5 { get { return this.iInput_Partition5; } set { this.iInput_Partition5 = value; } }
        [Parameter(ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public int Partition6 { get { return this.iInput_Partition6; } set { this.iInput_Partition6 = value; } }
        [Parameter(ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public int Partition7 { get { return this.iInput_Partition7; } set { this.iInput_Partition7 = value; } }
        [Parameter(ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public int Partition8 { get { return this.iInput_Partition8; } set { this.iInput_Partition8 = value; } }
        #endregion
        #endregion

        #region Cmdlet Overrides

        protected override void BeginProcessing()
        {
            if (CommonCode.AdminCheck() == false)
                throw (new Exception(OutputMessages.InvalidPrivileges));

            // Created once per pipeline and reused by every ProcessRecord call.
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        protected override void ProcessRecord()
        {
            SetCommonVariablesAndCheckForConflicts();

            // Null here means third-party, recovery or safe-mode filtering left nothing; errors
            // for the last two were already written, so this record just stops.
            if (ciAdapter == null)
            {
                PowerShellCommonCode.DisplayThirdPartyMessage(ThirdPartyAdapterList, this, false);
                return;
            }

            CimInstance ciStopMessage = null;
            CimMethodParametersCollection cimParams = null;

            try
            {
                // The first IANet_NetService instance is the target of every provider method call
                // below.
                CimInstance LibraryInstance = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_NetService"));

                #region Retrieve Partition List
                cimParams = new CimMethodParametersCollection();
                cimParams.Add(CimMethodParameter.Create("szDeviceID", ciAdapter.CimInstanceProperties["DeviceID"].Value, CimFlags.In));
                CimMethodResult MethodResult = IntelNetQueryObject.InvokeMethod(LibraryInstance, "GetPartitionsForPort", cimParams);
                // A non-null stop message means the provider refused; the empty exception only
                // jumps to the catch, which builds the error from ciStopMessage.
                ciStopMessage = CommonCode.GetStopMessage(MethodResult);
                if (ciStopMessage != null)
                    throw (new Exception(""));

                CimInstance[] Partitions = ((CimInstance[])MethodResult.OutParameters["Partitions"].Value);
                // For ports with 2, 4 or 6 partitions, rejects parameters past the partition
                // count; for example, a 4-partition port given -Partition5 50 writes
                // InvalidPartitions and changes nothing. Any other count skips this check, and the
                // loop below ignores parameters beyond the count.
                switch (Partitions.Length)
                {
                    case 2:
                        if ((iInput_Partition3 != -1) || (iInput_Partition4 != -1) || (iInput_Partition5 != -1) || (iInput_Partition6 != -1) || (iInput_Partition7 != -1) || (iInput_Partition8 != -1))
                        {
                            WriteError(new ErrorRecord(new Exception(string.Format(OutputMessages.InvalidPartitions, ((ciAdapter.CimInstanceProperties["Name"].Value)).ToString(), Partitions.Length)), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, this.Adapter)); // Not a valid partition, the Adapter supports two partitions
                            return;
                        }
                        break;
                    case 4:
                        if ((iInput_Partition5 != -1) || (iInput_Partition6 != -1) || (iInput_Partition7 != -1) || (iInput_Partition8 != -1))
                        {
                            WriteError(new ErrorRecord(new Exception(string.Format(OutputMessages.InvalidPartitions, ((ciAdapter.CimInstanceProperties["Name"].Value)).ToString(), Partitions.Length)), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, this.Adapter)); // Not a valid partition, the Adapter supports four partitions
                            return;
                        }
                        break;
                    case 6:
                        if ((iInput_Partition7 != -1) || (iInput_Partition8 != -1))
                        {
                            WriteError(new ErrorRecord(new Exception(string.Format(OutputMessages.InvalidPartitions, ((ciAdapter.CimInstanceProperties["Name"].Value)).ToString(), Partitions.Length)), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, this.Adapter)); // Not a valid partition, the Adapter supports six partitions
                            return;
                        }
                        break;
                    default:
                        break;
                }

                // Every partition gets a value: the one the caller passed, or 0 when it was
                // omitted. With 4 partitions and -Partition1 30 -Partition2 70, MinBWPercent
                // becomes 30, 70, 0, 0. Partitions past the eighth fall to default and also get 0.
                for (int i = 1; (i <= Partitions.Length); i++)
                {
                    CimInstance PartitionInstance = Partitions[i - 1];
                    int iPartitionValue = 0;
                    switch (i)
                    {
                        case 1:
                            if (iInput_Partition1 != -1)
                                iPartitionValue = iInput_Partition1;
                            break;
                        case 2:
                            if (iInput_Partition2 != -1)
                                iPartitionValue = iInput_Partition2;
                            break;
                        case 3:
                            if (iInput_Partition3 != -1)
                                iPartitionValue = iInput_Partition3;
                            break;
                        case 4:
                            if (iInput_Partition4 != -1)
                                iPartitionValue = iInput_Partition4;
                            break;
                        case 5:
                            if (iInput_Partition5 != -1)
                                iPartitionValue = iInput_Partition5;
                            break;
                        case 6:
                            if (iInput_Partition6 != -1)
                                iPartitionValue = iInput_Partition6;
                            break;
                        case 7:
                            if (iInput_Partition7 != -1)
                                iPartitionValue = iInput_Partition7;
                            break;
                        case 8:
                            if (iInput_Partition8 != -1)
                                iPartitionValue = iInput_Partition8;
                            break;
                        default:
                            break;
                    }
                    // Only the local instances change here; nothing reaches the adapter until
                    // ValidateAndSetBandwidthsForPort is invoked with this array.
                    PartitionInstance.CimInstanceProperties["MinBWPercent"].Value = iPartitionValue;
                }

                #endregion
                // The collection is disposed and rebuilt because each provider call takes its own
                // parameter set.
                cimParams.Dispose();
                cimParams = new CimMethodParametersCollection();
                cimParams.Add(CimMethodParameter.Create("partitions", Partitions, Microsoft.Management.Infrastructure.CimType.InstanceArray, CimFlags.In));
                // Constants.SET_IGNORE_WARNINGS goes in as SetValuesOnNoError; warnings the
                // provider returns are relayed afterwards by GetInformativeMessages.
                cimParams.Add(CimMethodParameter.Create("SetValuesOnNoError", Constants.SET_IGNORE_WARNINGS, CimFlags.In));
                MethodResult = IntelNetQueryObject.InvokeMethod(LibraryInstance, "ValidateAndSetBandwidthsForPort", cimParams);
                ciStopMessage = CommonCode.GetStopMessage(MethodResult);
                if (ciStopMessage != null)
                    throw (new Exception(""));
                // Warnings appear only after a successful set, because a stop message throws
                // before this line.
                GetInformativeMessages(MethodResult, this);

                #region Retrieve Actual Partition List
                cimParams.Dispose();
                cimParams = new CimMethodParametersCollection();
                cimParams.Add(CimMethodParameter.Create("szDeviceID", ciAdapter.CimInstanceProperties["DeviceID"].Value, CimFlags.In));
                // Read back from the provider instead of echoing the input array, so the output
                // shows the values the provider now reports; this call gets no stop-message check.
                MethodResult = IntelNetQueryObject.InvokeMethod(LibraryInstance, "GetPartitionsForPort", cimParams);

                // true enumerates the array, so each partition goes down the pipeline as its own
                // object.
                WriteObject(MethodResult.OutParameters["Partitions"].Value, true);
                #endregion
            }
            catch
            {
                // Set only when a provider call returned a stop message; any other exception, such
                // as a failed cast or a missing property, takes the generic FailedToSetBW path.
                if (ciStopMessage != null)
                {
                    string szAddExtraMessages = AppendAnyExtraMessages(ciStopMessage);

                    WriteError(new ErrorRecord(new Exception(szAddExtraMessages), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, this.Adapter));
                    return;
                }
                WriteError(new ErrorRecord(new Exception(string.Format(OutputMessages.FailedToSetBW, ((ciAdapter.CimInstanceProperties["Name"].Value)).ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, this.Adapter));
            }
            finally
            {
                if (cimParams != null)
                    cimParams.Dispose();
                // Called after every record that reaches the try, whatever its outcome.
                IntelNetQueryObject.CleanUp();
            }
        }

        #endregion
        #region Common Functions

        #region Command Information Function
        /// <summary>
        /// Relays each provider warning as a PowerShell warning on the given cmdlet. A null
        /// WarningMessages out parameter writes nothing; otherwise each entry's MessageText is
        /// converted with ToString.
        /// </summary>
        public static void GetInformativeMessages(CimMethodResult MethodResult, Cmdlet cmdlet)
        {
            Object item = MethodResult.OutParameters["WarningMessages"].Value;
            if (item == null)
                return;
            CimInstance[] OtherMessages = (CimInstance[])item;
            foreach (CimInstance iMsgInstance in OtherMessages)
            {
                item = iMsgInstance.CimInstanceProperties["MessageText"].Value;
                cmdlet.WriteWarning(item.ToString());
            }
        }
        #endregion
        /// <summary>
        /// Returns the stop message's text, with OutputMessages.SeeGetBwHelp appended after a space
        /// for the three bandwidth-rule error codes listed; other codes return the text unchanged.
        /// The cast needs ErrorCode to hold a uint.
        /// </summary>
        protected string AppendAnyExtraMessages(CimInstance ciStopMessage)
        {
            string szErrorDescription = ((ciStopMessage.CimInstanceProperties["MessageText"].Value)).ToString();
            uint uiCmdlErrorCode = ((uint)(ciStopMessage.CimInstanceProperties["ErrorCode"].Value));

            switch (uiCmdlErrorCode)
            {
                case Constants.SETTINGS_SPEED_DUPLEX_NPAR_MAX_RULES:
                case Constants.SETTINGS_NPAR_MAX_BW_ADJUSTED:
                case Constants.SETTINGS_SPEED_DUPLEX_NPAR_MIN_RULES:
                    szErrorDescription = szErrorDescription + " " + OutputMessages.SeeGetBwHelp; // Suggest the appropriate command
                    break;
            }
            return szErrorDescription;
        }

        /// <summary>
        /// Throws InvalidParameterSet when CommonCode.MutuallyExclusive rejects the combination of
        /// -Name and -Adapter.
        /// </summary>
        protected void CheckForConflictingParameters()
        {
            //Validate the input
            if (CommonCode.MutuallyExclusive(true, new object[] { szInput_Name, Input_Piped_Adapter }) == false)
            {
                throw (new Exception(OutputMessages.InvalidParameterSet));
            }
        }
        /// <summary>
        /// The only place ciAdapter is set for a record, so it must run before the adapter is used;
        /// conflicts are checked first so a bad parameter set fails before any provider query.
        /// </summary>
        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();

            #region Adapter Information Gathering
            object Invalid_Adapter = null;
            List<object> AdapterInRecoveryModeList = new List<object>();
            List<object> AdapterInSafeModeList = new List<object>();
            ciAdapter = IntelNetQueryObject.GetAdapterObject(false, Invalid_Adapter, szInput_Name, Input_Piped_Adapter);

            List<CimInstance> Adapters = new List<CimInstance>();
            // Wrapped in a one-item list so the shared third-party and state filters, which take
            // lists, can be reused.
            Adapters.Add(ciAdapter);

            Adapters = PowerShellCommonCode.RemoveAndGetThirdPartyAdapters(Adapters, ThirdPartyAdapterList);
            // An empty result means the adapter was moved to ThirdPartyAdapterList.
            if (Adapters.Count == 0) // Handle Let's Remove/Get "3rd Party"
            {
                ciAdapter = null;
            }
            else
            {
                if (Invalid_Adapter != null)
                    ThrowTerminatingError(new ErrorRecord(new Exception(OutputMessages.FailedToFindAdapter), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Invalid_Adapter));

                foreach (CimInstance iAdapter in Adapters)
                {
                    //Validate the Library's Current State
                    //You can't do anything if in "Recovery", "Safe Mode" and operations to "Adapters" won't be allowed in "Rollback"
                    long iStateBitMask = CommonCode.GetAdapterStateBitmask(IntelNetQueryObject, iAdapter);
                    // Recovery mode excludes the adapter with an error, and the rollback and
                    // safe-mode checks are skipped for it.
                    if ((iStateBitMask & (Constants.NCS_ADAPTER_STATE_RECOVERY_MODE_BIT)) == Constants.NCS_ADAPTER_STATE_RECOVERY_MODE_BIT)
                    {
                        AdapterInRecoveryModeList.Add(iAdapter);
                        WriteError(new ErrorRecord(new Exception(string.Format(OutputMessages.DeviceInRecoveryMode, ((iAdapter.CimInstanceProperties["Name"].Value)).ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, iAdapter));
                    }
                    else
                    {
                        // Rollback mode only warns; the adapter is still processed unless the
                        // safe-mode bit is also set.
                        if ((iStateBitMask & (Constants.NCS_ADAPTER_STATE_ROLLBACK_MODE_BIT)) == Constants.NCS_ADAPTER_STATE_ROLLBACK_MODE_BIT)
                        {
                            WriteWarning(OutputMessages.DeviceInRollbackMode);
                        }
                        if ((iStateBitMask & (Constants.NCS_ADAPTER_STATE_SAFE_MODE_BIT)) == Constants.NCS_ADAPTER_STATE_SAFE_MODE_BIT)
                        {
                            AdapterInSafeModeList.Add(iAdapter);
                            WriteError(new ErrorRecord(new Exception(string.Format(OutputMessages.DeviceInSafeMode, ((iAdapter.CimInstanceProperties["Name"].Value)).ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, iAdapter));
                        }
                    }
                }

                // Removal waits until after the loop, because changing Adapters while enumerating
                // it would throw InvalidOperationException.
                foreach (CimInstance iAdapter in AdapterInSafeModeList)
                {
                    Adapters.Remove(iAdapter);
                }

                foreach (CimInstance iAdapter in AdapterInRecoveryModeList)
                {
                    Adapters.Remove(iAdapter);
                }

                // Once the one adapter is removed, ciAdapter is cleared so ProcessRecord stops.
                if (Adapters.Count == 0)
                    ciAdapter = null;
            }
            #endregion
        }
        #endregion
    }
    #endregion
}
