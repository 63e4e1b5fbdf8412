using System;
using System.Management.Automation;
using Microsoft.Win32;
using System.Collections.Generic;
using Microsoft.Management.Infrastructure;

namespace Intel.PowerShell.Network.DCB
{
    /// <summary>
    ///     <para type="synopsis">
    ///     Gets the Intel Advanced Network Services DCB feature FCoE Settings.
    ///     </para>
    ///     
    ///     <para type="description">
    ///     This cmdlet gets the Intel Advanced Network Services DCB FCoE feature settings.
    ///     </para>
    /// </summary>
    /// 
    ///<example>
    ///  <para>------- EXAMPLES FOR USE ON PHYSICAL ADAPTERS -------</para>
    ///  <code>PS C:\Users\Public\Documents&gt;Get-IntelNetFcoeSetting -Name "Ethernet 2"</code>
    ///  <para>This gets all FCoE feature settings for Ethernet 2.</para>
    ///  
    ///  <code>PS C:\Users\Public\Documents&gt;Get-IntelNetFcoeSetting -RegistryKeyword "FcoeOffload" </code>
    ///  <para>This gets all the FCoE feature settings which have the registry keyword FcoeOffload.</para>
    ///  
    ///  <code>PS C:\Users\Public\Documents&gt;Get-IntelNetFcoeSetting</code>
    ///  <para>This gets all the FCoE feature settings for all Intel adapters present.</para>
    /// </example>
    /// 
    /// <example>
    ///  <para>------- EXAMPLES FOR USE ON VIRTUAL ADAPTERS -------</para>
    ///  <code>PS D:\PowerShell&gt; Get-IntelNetFcoeSetting -Name "Test Team" </code>
    ///  <para>This gets all the FCoE feature settings for an existing team. Please note that FCoE it is currently unsupported.</para>
    ///</example>

    [Cmdlet(VerbsCommon.Get, "IntelNetFcoeSetting", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class GetIntelNetFcoeSetting : PSCmdlet
    {
        #region Cmdlet_Parameters
        private List<CimInstance> AdapterList = new List<CimInstance>();

        /// <summary>
        /// Holds RegistryKeyword when it is given, otherwise DisplayName. It is assigned in
        /// SetCommonVariablesAndCheckForConflicts.
        /// </summary>
        private string szSettingName = null;
        private IntelNetWMIQuery IntelNetQueryObject = null;

        /// <summary>
        /// <para type="description">
        /// Defines the devices to be affected by the Cmdlet by their MicrosoftID
        /// </para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = true)]
        [ValidateNotNullOrEmpty()]
        public CimInstance[] Adapter
        {
            get { return Input_Adapter; }
            set { Input_Adapter = value; }
        }

        private CimInstance[] Input_Adapter = null;

        /// <summary>
        /// <para type="description">
        /// Defines the devices to be affected by the Cmdlet by their Name
        /// </para>
        /// </summary>
        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty()]
        public string[] Name
        {
            get { return szInput_Name; }
            set { szInput_Name = value; }
        }
        private string[] szInput_Name = null;

        /// <summary>
        /// <para type="description">
        /// The setting display name which the user is trying to change.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty()]
        public string DisplayName
        {
            get { return szInput_DisplayName; }
            set { szInput_DisplayName = value; }
        }
        private string szInput_DisplayName = null;

        /// <summary>
        /// <para type="description">
        /// The setting registery keyw word which the user wants retrieve.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty()]
        public string RegistryKeyword
        {
            get { return szInput_RegistryKeyword; }
            set { szInput_RegistryKeyword = value; }
        }
        private string szInput_RegistryKeyword = null;
        #endregion

        #region Cmdlet_Overides
        // overr-ridden begin processing
        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck();
            // Runs once before any pipeline input. The elevation check precedes the FCoE install
            // check.
            CommonCode.FCoEInstallCheck();
            // WMI namespace of the back end
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }

        //overr-idden process record
        protected override void ProcessRecord()
        {

            // this guy takes care of all the common variable checks
            this.SetCommonVariablesAndCheckForConflicts();

            // AdapterList is rebuilt by SetCommonVariablesAndCheckForConflicts on each
            // ProcessRecord call.
            foreach (CimInstance adapter in this.AdapterList)
            {
                // before doing anything, we need a check here to confirm if the adapter supports the feature
                if (!CommonCode.IsCapabilityPresent(adapter, (Int32)IaCaps2.FIP))
                {
                    // Skipping is silent when all adapters are enumerated. An error is written
                    // only for adapters chosen by Name or Adapter.
                    if (szInput_Name != null || Input_Adapter != null)
                    {
                        WriteError(new ErrorRecord(new Exception(OutputMessages.FCoERequired), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, adapter));
                    }
                    continue;
                }




                // select the proper where format for the requested settings
                string WhereFormat = null;
                // RegistryKeyword is checked before DisplayName. CheckForConflictingParameters
                // rejects a call that gives both when MutuallyExclusive reports them as
                // conflicting. Every variant ties ParentID to the adapter's DeviceID and ANDs in
                // ExposeLevel != ISExposureLevel.Minimal, passed as its integer text. So
                // minimal-exposure settings are never returned.
                if (szInput_RegistryKeyword != null)
                {
                    // keyword it is
                    WhereFormat = this.IntelNetQueryObject.WQLWhereFormat(
                            new[] { "ParentID", "RegistryKeyword", "ExposeLevel" },
                            new[] { adapter.CimInstanceProperties["DeviceID"].Value.ToString(), szInput_RegistryKeyword, ((int)ISExposureLevel.Minimal).ToString() },
                            new[] { "=", "=", "!=" },
                            new[] { "AND", "AND" });
                }
                else
                {
                    // Same shape as the keyword query, matching DisplayName exactly with "="
                    // instead.
                    if (szInput_DisplayName != null)
                    {
                        WhereFormat = this.IntelNetQueryObject.WQLWhereFormat(
                            new[] { "ParentID", "DisplayName", "ExposeLevel" },
                            new[] { adapter.CimInstanceProperties["DeviceID"].Value.ToString(), szInput_DisplayName, ((int)ISExposureLevel.Minimal).ToString() },
                            new[] { "=", "=", "!=" },
                            new[] { "AND", "AND" });
                    }
                    else
                    {
                        // if not... all of them
                        WhereFormat = this.IntelNetQueryObject.WQLWhereFormat(
                            new[] { "ParentID", "ExposeLevel" },
                            new[] { adapter.CimInstanceProperties["DeviceID"].Value.ToString(), ((int)ISExposureLevel.Minimal).ToString() },
                            new[] { "=", "!=" },
                            new[] { "AND" });
                    }
                }


                // and the only variables to pass now are the where format and the devices themselves
                CimInstance[] retrievedFcoeSettings = IntelNetQueryObject.WQLSelectQuery("IANet_FCoESetting", WhereFormat);

                // Each setting is written as its own pipeline object.
                WriteObject(retrievedFcoeSettings, true);
            }

            // Runs at the end of every ProcessRecord call, while the query object was created once
            // in BeginProcessing.
            IntelNetQueryObject.CleanUp();
        }
        #endregion

        #region Cmdlet_Helper
        /// <summary>
        /// Two independent checks: Name against Adapter, and DisplayName against RegistryKeyword.
        /// Either one failing throws InvalidParameterSet before any query runs.
        /// </summary>
        protected void CheckForConflictingParameters()
        {
            if (!CommonCode.MutuallyExclusive(false, szInput_Name, Input_Adapter))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }


            if (!CommonCode.MutuallyExclusive(false, szInput_DisplayName, szInput_RegistryKeyword))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }

        }

        protected void SetCommonVariablesAndCheckForConflicts()
        {
            // Must precede GetAdapterObjects, so that a conflicting call never reaches the adapter
            // lookup.
            this.CheckForConflictingParameters();


            // which acceptable devices are we doing this for?
            this.AdapterList = this.IntelNetQueryObject.GetAdapterObjects(this, true, szInput_Name, Input_Adapter);

            // setting name
            if (szInput_RegistryKeyword != null)
            {
                this.szSettingName = szInput_RegistryKeyword;
            }
            else
            {
                this.szSettingName = szInput_DisplayName;
            }
        }
        #endregion
    }
}
