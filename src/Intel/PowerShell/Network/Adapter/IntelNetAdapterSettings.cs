/*
 * Three cmdlets read and change adapter settings held in the root\intelncs2 WMI namespace. Each
 * one checks for administrator rights and creates an IntelNetWMIQuery in BeginProcessing. For each
 * pipeline record it rejects conflicting parameter combinations, then resolves adapters or
 * settings. It builds WQL WHERE clauses on ParentId (the adapter's DeviceID), most of which
 * exclude settings whose ExposeLevel equals HIDDEN_SETTING. Get-IntelNetAdapterSetting narrows by
 * RegistryKeyword or DisplayName, and Get-IntelNetAdapterProfileSettings narrows by a profile
 * filter number. Set-IntelNetAdapterSetting validates each new value through a WMI method before
 * saving it, and collects changed settings and warnings until EndProcessing re-reads and writes
 * them.
 */
using System;
using System.IO;
using System.Management;
using System.Management.Automation;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Management.Infrastructure;

namespace Intel.PowerShell.Network.Adapter {
    //--------------------------------------------------------------------
    // Get-IntelNetAdapterSetting
    //--------------------------------------------------------------------
    [Cmdlet(VerbsCommon.Get, "IntelNetAdapterSetting", DefaultParameterSetName = "NameAndPass")]
    public class GetIntelNetAdapterSetting : PSCmdlet {
        protected override void BeginProcessing() {
            CommonCode.AdminCheck();
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }
        /// <summary>
        /// Runs once per pipeline record: it validates parameters, resolves adapters from Name or
        /// piped Adapter objects, then queries and writes each adapter's non-hidden settings.
        /// </summary>
        protected override void ProcessRecord() {
            SetCommonVariablesAndCheckForConflicts();
            // Go get the settings for each adapter
            foreach (CimInstance Adapter in AdapterList) {
                string strWQLWhereFormat = null;
                // Each adapter gets its own WHERE clause built from its DeviceID, so one query
                // only returns settings whose ParentId is that adapter.
                if (szInput_RegistryKeyword != null)
                {
                    // For keyword K and an adapter with DeviceID D, the column, value and operator
                    // arrays pair up by position into ParentId = D AND RegistryKeyword = K AND
                    // ExposeLevel != HIDDEN_SETTING, with one joiner placed between each pair of
                    // terms.
                    strWQLWhereFormat = IntelNetQueryObject.WQLWhereFormat(new String[] { "ParentId", "RegistryKeyword", "ExposeLevel" }, new String[] { Adapter.CimInstanceProperties["DeviceID"].Value.ToString(), szInput_RegistryKeyword, Constants.HIDDEN_SETTING.ToString() }, new string[] { "=", "=", "!=" }, new string[] { "AND", "AND" });
                    
                }
                else if (szInput_DisplayName != null)
                {
                    strWQLWhereFormat = IntelNetQueryObject.WQLWhereFormat(new String[] { "ParentId", "DisplayName", "ExposeLevel" }, new String[] { Adapter.CimInstanceProperties["DeviceID"].Value.ToString(), szInput_DisplayName, Constants.HIDDEN_SETTING.ToString() }, new string[] { "=", "=", "!=" }, new string[] { "AND", "AND" });
                }
                else
                {
                    // With neither name given, all non-hidden settings of the adapter are
                    // selected; two terms need only one joiner.
                    strWQLWhereFormat = IntelNetQueryObject.WQLWhereFormat(new String[] { "ParentId", "ExposeLevel" }, new String[] { Adapter.CimInstanceProperties["DeviceID"].Value.ToString(), Constants.HIDDEN_SETTING.ToString() }, new string[] { "=", "!=" }, new string[] { "AND" });
                }

                // Here -1 is passed as the third argument, in the place where
                // Get-IntelNetAdapterProfileSettings passes a profile filter number.
                CimInstance[] CurrentSetting = IntelNetQueryObject.WQLSelectQuery("IANet_AdapterSetting", strWQLWhereFormat, -1);
                WriteObject(CurrentSetting, true);
            }
            IntelNetQueryObject.CleanUp();
        }
        /// <summary>
        /// Throws instead of writing an error record, so a conflicting combination stops the cmdlet
        /// before any adapter lookup runs.
        /// </summary>
        protected void CheckForConflictingParameters(){
            // Name and piped adapters are mutually exclusive
            if (!CommonCode.MutuallyExclusive(false, szInput_Name, Input_Piped_Adapters)) {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
            // DisplayName and RegistryKeyword are mutually exclusive
            if (!CommonCode.MutuallyExclusive(false, szInput_DisplayName, szInput_RegistryKeyword)) {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }
        /// <summary>
        /// Must run first in ProcessRecord because it fills AdapterList from either the Name values
        /// or the piped Adapter objects.
        /// </summary>
        protected void SetCommonVariablesAndCheckForConflicts(){
            CheckForConflictingParameters();
            AdapterList = IntelNetQueryObject.GetAdapterObjects(this, true, szInput_Name, Input_Piped_Adapters);
            if (szInput_RegistryKeyword != null)
            {
                szSettingName = szInput_RegistryKeyword;
            }
            else
            {
                szSettingName = szInput_DisplayName;
            }
        }

        // Parameter Variables
        private List<CimInstance> AdapterList = new List<CimInstance>();
        private string szSettingName = null;
        private IntelNetWMIQuery IntelNetQueryObject = null;

        private string[] szInput_Name = null;
        private string szInput_DisplayName = null;
        private string szInput_RegistryKeyword = null;
        /// <summary>
        /// Filled by the Adapter property, which binds from the pipeline by value or by property
        /// name.
        /// </summary>
        private CimInstance[] Input_Piped_Adapters;

        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmptyAttribute()]
        public CimInstance[] Adapter
        {
            set { Input_Piped_Adapters = value; }
            get { return Input_Piped_Adapters; }
        }
        [ValidateNotNullOrEmptyAttribute()]
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        public string[] Name {
            set { szInput_Name = value; }
            get { return szInput_Name; }
        }
        [ValidateNotNullOrEmptyAttribute()]
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        public string DisplayName
        {
            set { szInput_DisplayName = value; }
            get { return szInput_DisplayName; }
        }
        [ValidateNotNullOrEmptyAttribute()]
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        public string RegistryKeyword
        {
            set { szInput_RegistryKeyword = value; }
            get { return szInput_RegistryKeyword; }
        }
    }
    //--------------------------------------------------------------------
    // Set Intel Adapter Setting
    //--------------------------------------------------------------------
    [Cmdlet(VerbsCommon.Set, "IntelNetAdapterSetting", DefaultParameterSetName = "NameAndPass")]
    public class SetIntelNetAdapterSetting : PSCmdlet
    {
        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck();
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }
        /// <summary>
        /// Builds the list of settings to change: from a per-adapter query when Name is given,
        /// otherwise from piped Setting objects. It then validates and applies the new value, or
        /// resets each setting. Settings that succeed are kept in ModifiedSettingList for
        /// EndProcessing.
        /// </summary>
        protected override void ProcessRecord()
        {
            SetCommonVariablesAndCheckForConflicts();
            List<CimInstance> SettingsToChange = new List<CimInstance>();

            // If we specified the name parameter then we do our own query on all the objects to select them from the inputted adapters
            if (szInput_Name != null)
            {
                foreach (CimInstance Adapter in AdapterList)
                {
                    string strWQLWhereFormat = IntelNetQueryObject.WQLWhereFormat(new String[] { "ParentId" }, new String[] { Adapter.CimInstanceProperties["DeviceID"].Value.ToString() }, new string[] { "=" }, null);
                    IntelNetQueryObject.WQLSelectQuery("IANet_AdapterSetting", strWQLWhereFormat, -1);
                    // RegistryKeyword takes priority over DisplayName. Hidden settings are
                    // excluded from this clause, so naming a hidden setting leads to the failure
                    // error below.
                    if (szInput_RegistryKeyword != null)
                    {
                        strWQLWhereFormat = IntelNetQueryObject.WQLWhereFormat(new String[] { "ParentId", "RegistryKeyword", "ExposeLevel" }, new String[] { Adapter.CimInstanceProperties["DeviceID"].Value.ToString(), szInput_RegistryKeyword, Constants.HIDDEN_SETTING.ToString() }, new string[] { "=", "=", "!=" }, new string[] { "AND", "AND" });
                    }
                    else
                    {
                        strWQLWhereFormat = IntelNetQueryObject.WQLWhereFormat(new String[] { "ParentId", "DisplayName", "ExposeLevel" }, new String[] { Adapter.CimInstanceProperties["DeviceID"].Value.ToString(), szInput_DisplayName, Constants.HIDDEN_SETTING.ToString() }, new string[] { "=", "=", "!=" }, new string[] { "AND", "AND" });
                    }
                    // Only the first matching setting per adapter is kept. A null result is
                    // reported for that adapter, and the remaining adapters are still processed.
                    CimInstance TempSetting = CommonCode.First<CimInstance>(IntelNetQueryObject.WQLSelectQuery("IANet_AdapterSetting", strWQLWhereFormat, -1));
                    if (TempSetting != null)
                    {
                        SettingsToChange.Add(TempSetting);
                    }
                    else
                    {
                        // szCurrentSetting holds whichever of RegistryKeyword or DisplayName was
                        // supplied, so the message names the setting as the user gave it.
                        WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.FailedToSetSetting, szCurrentSetting, Adapter.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, szCurrentSetting));
                    }
                }
            }
            else
            {
                // Without Name, piped objects are used directly. ValidateSuperClass keeps those
                // deriving from IANet_AdapterSetting, and every other object gets a
                // non-terminating error.
                foreach (CimInstance Setting in Input_Piped_Settings)
                {
                    if (CommonCode.ValidateSuperClass(Setting, "IANet_AdapterSetting"))
                    {
                        SettingsToChange.Add(Setting);
                    }
                    else
                    {
                        WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.InvalidObject, "Setting")), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Input_Piped_Settings));
                    }
                }
            }


            // Set the new values
            foreach (CimInstance SettingToChange in SettingsToChange)
            {
                // Message is declared outside the try so the catch block can tell a stop message
                // from any other failure.
                CimMethodResult SetResult = null;
                CimInstance Message = null;

                // An exception for one setting becomes an error record in the catch, so the
                // remaining settings still run. The finally block calls CleanUp after every
                // setting, including those left through continue.
                try
                {
                    // Set the new value Value. If the ResetToDefault parameter was 
                    // set then we must query the cim class and leave the current value field blank
                    if (!bInput_Reset)
                    {

                        // we're not resetting and we don't have a display value so the current value must have been set by user
                        if (oInput_CurrentValue != null)
                        {
                            // if this object is the multistring value type then we change the CurrentValues property
                            // else we change the original CurrentValue property
                            if (CommonCode.ValidateClass(SettingToChange, "IANet_AdapterSettingMultiString"))
                            {
                                SettingToChange.CimInstanceProperties["CurrentValues"].Value = oNewSettingValue;
                                szCurValPropName = "CurrentValues";
                            }
                            else
                            {
                                SettingToChange.CimInstanceProperties["CurrentValue"].Value = oNewSettingValue;
                                szCurValPropName = "CurrentValue";
                            }

                            //Validate the setting changing before applying
                            CimMethodParametersCollection InputValues = new CimMethodParametersCollection();
                            // The parameter is named after the property just written, so
                            // ValidateSettingModification receives CurrentValues or CurrentValue
                            // together with the new value.
                            InputValues.Add(CimMethodParameter.Create(szCurValPropName, SettingToChange.CimInstanceProperties[szCurValPropName].Value, Microsoft.Management.Infrastructure.CimFlags.In));
                            SetResult = IntelNetQueryObject.InvokeMethod(SettingToChange, "ValidateSettingModification", InputValues, -1);
                        }
                        else
                        {
                            // With DisplayValue instead, the value goes into the DisplayValue
                            // property and is checked through ValidateSettingModificationEx.
                            SettingToChange.CimInstanceProperties["DisplayValue"].Value = oNewSettingValue;
                            CimMethodParametersCollection InputValues = new CimMethodParametersCollection();
                            InputValues.Add(CimMethodParameter.Create("DisplayValue", SettingToChange.CimInstanceProperties["DisplayValue"].Value, Microsoft.Management.Infrastructure.CimFlags.In));
                            SetResult = IntelNetQueryObject.InvokeMethod(SettingToChange, "ValidateSettingModificationEx", InputValues, -1);
                        }
                        // When GetStopMessage returns a message, the empty exception below moves
                        // control to the catch block, which reports that message's MessageText
                        // instead of the exception text; the setting is not saved.
                        Message = CommonCode.GetStopMessage(SetResult);
                        if (Message != null)
                        {
                            throw new Exception("");
                        }
                        //If the setting is unchanged skip trying to set it.
                        if (CommonCode.IsSettingUnchanged(SetResult))
                        {
                            // Skipping here also keeps the setting out of ModifiedSettingList, so
                            // an unchanged setting is not output in EndProcessing.
                            continue;
                        }
                        // SetObject is reached only after validation returned no stop message and
                        // reported a change.
                        IntelNetQueryObject.SetObject(SettingToChange);
                        string strWarning = CommonCode.GetWarningMessage(SetResult, this);
                        // Warnings from several settings are merged into one string, and a warning
                        // already contained in it is skipped. For example, if two settings both
                        // return warning W, strRebootMessage becomes W after the first and stays W
                        // after the second, because IndexOf finds it.
                        if (!String.IsNullOrEmpty(strWarning) && ((String.IsNullOrEmpty(strRebootMessage)) || (strRebootMessage.IndexOf(strWarning) == -1)))
                        {
                            if (strRebootMessage == null)
                            {
                                strRebootMessage = "";
                            }
                            strRebootMessage += strWarning;
                        }
                    }
                    else
                    {
                        // Reset is refused for a setting whose DetailId equals
                        // DMIX_DETAILID_NO_DEFAULT; that setting gets an error and is skipped.
                        // Other settings are reset by calling SetDefault with no parameters.
                        if (SettingToChange.CimInstanceProperties["DetailId"].Value.ToString().Equals(Constants.DMIX_DETAILID_NO_DEFAULT.ToString()))
                        {
                            WriteError(new ErrorRecord(new Exception(OutputMessages.ResetNotSupported), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, szCurrentSetting));
                            continue;
                        }
                        // Unlike the value path, no stop or warning message is read from this
                        // call's result before the setting is added to ModifiedSettingList.
                        IntelNetQueryObject.InvokeMethod(SettingToChange, "SetDefault", null, -1);
                    }


                    // Only settings that were saved or reset reach this list.
                    ModifiedSettingList.Add(SettingToChange);
                }
                catch (Exception E)
                {
                    System.Console.WriteLine(E.Message);
                    // A stop message from validation supplies the error text. Otherwise the
                    // generic failure text names the setting and the instance's Name property.
                    if (Message != null)
                    {
                        WriteError(new ErrorRecord(new Exception(Message.CimInstanceProperties["MessageText"].Value.ToString()), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, szCurrentSetting));
                    }
                    else
                    {
                        WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.FailedToSetSetting, szCurrentSetting, SettingToChange.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, szCurrentSetting));
                    }
                }
                finally
                {
                    IntelNetQueryObject.CleanUp();
                }
            }
        }

        /// <summary>
        /// Runs once after all pipeline records. Each modified setting is fetched again through
        /// GetUpdatedObject, so the output reflects values after the change, and the merged warning
        /// is written a single time.
        /// </summary>
        protected override void EndProcessing()
        {

            foreach (CimInstance SettingObject in ModifiedSettingList)
            {
                CimInstance UpdatedSettingObject = IntelNetQueryObject.GetUpdatedObject(SettingObject);
                WriteObject(UpdatedSettingObject, true);
            }
            if (!String.IsNullOrEmpty(strRebootMessage))
            {
                WriteWarning(strRebootMessage);
                strRebootMessage = null;
            }
        }
        /// <summary>
        /// Called before any work in ProcessRecord; each rejected combination throws and stops the
        /// cmdlet.
        /// </summary>
        protected void CheckForConflictingParameters()
        {
            // Name and piped Setting objects are mutually exclusive
            if (!CommonCode.MutuallyExclusive(true, szInput_Name, Input_Piped_Settings))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
            // DisplayName and RegistryKeyword are only checked when Name is given, because piped
            // Setting objects already identify the setting.
            if (szInput_Name != null)
            {
                // Either DisplayName or RegistryKeyword selects the setting
                if (!CommonCode.MutuallyExclusive(true, szInput_DisplayName, szInput_RegistryKeyword))
                {
                    throw new Exception(OutputMessages.InvalidParameterSet);
                }
            }
            // Either we reset to the default value or we specify the new value
            bool? bResetOrNull = true;
            if (!bInput_Reset)
            {
                bResetOrNull = null;
            }
            if (!CommonCode.MutuallyExclusive(true, oInput_CurrentValue, oInput_DisplayValue, bResetOrNull))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }

        }
        /// <summary>
        /// Derives the values ProcessRecord reads. oNewSettingValue takes RegistryValue when given,
        /// else DisplayValue, which is null under Reset. szCurrentSetting takes RegistryKeyword,
        /// else DisplayName, and is used in error messages.
        /// </summary>
        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();
            if (oInput_CurrentValue != null)
            {
                oNewSettingValue = oInput_CurrentValue;
            }
            else
            {
                oNewSettingValue = oInput_DisplayValue;
            }

            if (szInput_RegistryKeyword != null)
            {
                szCurrentSetting = szInput_RegistryKeyword;
            }
            else
            {
                szCurrentSetting = szInput_DisplayName;
            }

            if (szInput_Name != null)
            {
                // AdapterList is only filled when Name is given; with piped settings it stays
                // empty, and ProcessRecord reads it only on the Name path.
                AdapterList = IntelNetQueryObject.GetAdapterObjects(this, false, szInput_Name, null);
            }
        }

        // Internal Vars
        private object oNewSettingValue = null;
        private string szCurrentSetting = null;
        private string szCurValPropName = null;
        private List<CimInstance> AdapterList = new List<CimInstance>();
        /// <summary>
        /// Kept across ProcessRecord calls, so settings changed from every pipeline record are
        /// written together in EndProcessing.
        /// </summary>
        private List<CimInstance> ModifiedSettingList = new List<CimInstance>();
        /// <summary>
        /// Holds the merged warning text; it stays null until the first non-empty warning arrives
        /// and is cleared after EndProcessing writes it.
        /// </summary>
        private string strRebootMessage = null;
        // Parameters Passed In to the Cmdlet
        private IntelNetWMIQuery IntelNetQueryObject;
        /// <summary>
        /// ValueFromPipeline lets piped CimInstance objects, such as those written by
        /// Get-IntelNetAdapterSetting, bind here.
        /// </summary>
        private CimInstance[] Input_Piped_Settings = null;
        private string szInput_DisplayName = null;
        private string szInput_RegistryKeyword = null;
        private object oInput_DisplayValue = null;
        private object oInput_CurrentValue = null;
        private string[] szInput_Name = null;
        private SwitchParameter bInput_Reset = false;

        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmptyAttribute()]

        public CimInstance[] Setting
        {
            get { return Input_Piped_Settings; }
            set { Input_Piped_Settings = value; }
        }
        [ValidateNotNullOrEmptyAttribute()]
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        public string DisplayName {
            set { szInput_DisplayName = value; }
            get { return szInput_DisplayName; }
        }
        [ValidateNotNullOrEmptyAttribute()]
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        public string RegistryKeyword {
            set { szInput_RegistryKeyword = value; }
            get { return szInput_RegistryKeyword; }
        }

        [ValidateNotNullOrEmptyAttribute()]
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        public object DisplayValue
        {
            set { oInput_DisplayValue = value; }
            get { return oInput_DisplayValue; }
        }
        /// <summary>
        /// RegistryValue stores into oInput_CurrentValue, whose presence selects the CurrentValue
        /// or CurrentValues path in ProcessRecord.
        /// </summary>
        [ValidateNotNullOrEmptyAttribute()]
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        public object RegistryValue
        {
            set { oInput_CurrentValue = value; }
            get { return oInput_CurrentValue; }
        }
        [ValidateNotNullOrEmptyAttribute()]
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        public string[] Name
        {
            set { szInput_Name = value; }
            get { return szInput_Name; }
        }
        /// <summary>
        /// Reset takes no value; when it is present, ProcessRecord calls SetDefault instead of
        /// writing a new value.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        public SwitchParameter Reset
        {
            set { bInput_Reset = value; }
            get { return bInput_Reset; }
        }
    }
    //--------------------------------------------------------------------
    // Get supported setting profile from adapter
    //--------------------------------------------------------------------
    [Cmdlet(VerbsCommon.Get, "IntelNetAdapterProfileSettings", DefaultParameterSetName = "NameAndPass")]
    public class GetIntelNetAdapterProfileSettings : PSCmdlet
    {
        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck();
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        /// <summary>
        /// Queries each adapter's non-hidden settings narrowed by the chosen profile. Adapters with
        /// no matching settings are collected and reported as errors only after the settings of all
        /// supported adapters have been written.
        /// </summary>
        protected override void ProcessRecord()
        {
            List<CimInstance> UnsupportedProfileList = new List<CimInstance>();

            SetCommonVariablesAndCheckForConflicts();
            // Go get the settings for each adapter
            foreach (CimInstance Adapter in AdapterList)
            {
                // Same clause as the unfiltered case of Get-IntelNetAdapterSetting; narrowing by
                // profile comes only from the filter number passed to WQLSelectQuery.
                string strWQLWhereFormat = IntelNetQueryObject.WQLWhereFormat(new String[] { "ParentId", "ExposeLevel" }, new String[] { Adapter.CimInstanceProperties["DeviceID"].Value.ToString(), Constants.HIDDEN_SETTING.ToString() }, new string[] { "=", "!=" }, new string[] { "AND" });
                // ValidateSet allows a plus sign in one name, and it is removed before parsing.
                // For example, "Storage+VirtualizationServer" becomes
                // "StorageVirtualizationServer", which Enum.Parse matches case-insensitively
                // against perfProfileFilter; its integer value becomes the third WQLSelectQuery
                // argument.
                szInput_ProfileName = szInput_ProfileName.Replace("+", string.Empty);
                int ProfileFilter = Convert.ToInt32(System.Enum.Parse(typeof(perfProfileFilter), szInput_ProfileName, true));
                CimInstance[] CurrentSetting = IntelNetQueryObject.WQLSelectQuery("IANet_AdapterSetting", strWQLWhereFormat, ProfileFilter);
                // if the setting query was NULL then this profile setting is unsupported
                if ((CurrentSetting == null) || (CurrentSetting.Length == 0))
                {
                    // continue skips writing for this adapter only; later adapters are still
                    // queried.
                    UnsupportedProfileList.Add(Adapter);
                    continue;
                }
                WriteObject(CurrentSetting, true);
            }

            // write an error for each adapter that doesn't support the profile type
            foreach (CimInstance Adapter in UnsupportedProfileList)
            {
                WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.ProfileNotSupported, Adapter.CimInstanceProperties["Name"].Value.ToString())), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, Adapter));
            }
            IntelNetQueryObject.CleanUp();
        }
        protected void CheckForConflictingParameters()
        {
            // Name and piped adapters are mutually exclusive
            if (!CommonCode.MutuallyExclusive(false, szInput_Name, Input_Piped_Adapters))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
            // A profile name must be specified
            if (!CommonCode.MutuallyExclusive(true, szInput_ProfileName))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }
        protected void SetCommonVariablesAndCheckForConflicts()
        {
            CheckForConflictingParameters();
            // Name values and piped adapters are both handed to GetAdapterObjects once the
            // exclusivity check has passed.
            AdapterList = IntelNetQueryObject.GetAdapterObjects(this, true, szInput_Name, Input_Piped_Adapters);
        }

        // Parameter Variables
        private List<CimInstance> AdapterList = new List<CimInstance>();
        private IntelNetWMIQuery IntelNetQueryObject = null;

        private string[] szInput_Name = null;
        private string szInput_ProfileName = null;

        [ValidateNotNullOrEmptyAttribute()]
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public CimInstance[] Adapter
        {
            set { Input_Piped_Adapters = value; }
            get { return Input_Piped_Adapters; }
        }
        [ValidateNotNullOrEmptyAttribute()]
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        public string[] Name {
            set { szInput_Name = value; }
            get { return szInput_Name; }
        }
        [ValidateNotNullOrEmptyAttribute()]
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateSet("StandardServer", "WebServer", "VirtualizationServer", "StorageServer", "Storage+VirtualizationServer", "LowLatency")]
        public string ProfileName {
            set { szInput_ProfileName = value; }
            get { return szInput_ProfileName; }
        }
        /// <summary>
        /// Filled from the pipeline through the Adapter property declared above.
        /// </summary>
        private CimInstance[] Input_Piped_Adapters;
    }
}
