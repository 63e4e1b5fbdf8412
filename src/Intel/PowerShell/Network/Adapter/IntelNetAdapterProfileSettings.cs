using System;
using System.Collections;
using System.Management;
using System.Management.Automation;

namespace Intel.PowerShell.Network.Adapter
{
    /// <summary>
    /// <para type="synopsis">
    ///     This cmdlet returns one or more Intel® Advanced Network Services (Intel ANS) profile (IEEE 802.3ad) settings from specified adapter(s). This cmdlet is used to determine the current Intel ANS Profile settings
    ///     on a given adapter (or adapters). The alias for this cmdlet is gint-ansphe.
    /// </para>
    /// <para type="description">
    ///     This cmdlet returns one or more Intel ANS Profile settings from specified adapter(s). This cmdlet is used to determine the current Intel ANS Profile settings
    ///     on a given adapter (or adapters). The alias for this cmdlet is gint-ansphe.
    /// </para>
    ///
    /// <para type="link">Get-IntelNetAdapter</para>
    /// <para type="link">Set-IntelNetAdapterProfileSettings</para>
    ///
    /// <para type="link">Add-IntelNetTeamAdapter</para>
    /// <para type="link">Get-IntelNetTeamAdapter</para>
    /// <para type="link">Remove-IntelNetTeamAdapter</para>
    /// <para type="link">Set-IntelNetAdapter</para>
    /// <para type="link">Set-IntelNetAdapterStandbySettings</para>
    /// <para type="link">Remove-IntelNetTeam</para>
    /// <para type="link">Add-IntelNetVLAN</para>
    /// <para type="link">Remove-IntelNetVLAN</para>
    ///
    /// <para type="description">&#160;</para>
    /// <para type="description">EXAMPLES</para>
    ///
    /// <para type="description">    Example : Getting all the profile settings available on all adapters</para>
    ///
    /// <para type="description">PS&gt;Get-IntelNetAdapterProfileSettings</para>
    /// <para type="description">&#160;</para>
    ///
    /// <para type="description">    Example : Getting profile settings that are supported for a given adapter</para>
    ///
    /// <para type="description">PS&gt;Get-IntelNetAdapterProfileSettings -Name "LOM4 - Intel(R) Gigabit ET Quad Port Server Adapter"</para>
    /// <para type="description">&#160;</para>
    ///
    /// <para type="description">    Example : Getting all ANS profile settings supported across multiple adapters</para>
    ///
    /// <para type="description">PS&gt;Get-IntelNetAdapter | Get-IntelNetAdapterProfileSettings</para>
    /// <para type="description">&#160;</para>
    ///
    /// <para type="description">    Example : Getting information on all StandardServer profiles</para>
    ///
    /// <para type="description">PS&gt;Get-IntelNetAdapterProfileSettings -ProfileName StandardServer</para>
    /// <para type="description">&#160;</para>
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "IntelNetAdapterProfileSettings", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = System.Management.Automation.ConfirmImpact.None)]
    public class IntelNetAdapterProfileSettings : PSCmdlet
    {
        //This ArrayList stores the input adapters which are found on the system.
        ArrayList AdapterArrayList = new ArrayList();

        //This contains the invalid adapters.
        ArrayList InvalidAdapterArrayList = new ArrayList();

        //This contains the instance for IntelNetWMIQuery class
        IntelNetWMIQuery IntelNetQueryObject = null;

        #region Parameter set

        /// <summary>
        /// <para type="description">An array of adapters as retrieved by a Get-IntelNetAdapter command.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty]
        public ManagementObject[] Adapter
        {
            get
            {
                return moInput_Piped_Adapters;
            }
            set
            {
                moInput_Piped_Adapters = value;
            }
        }
        private ManagementObject[] moInput_Piped_Adapters;

        /// <summary>
        /// <para type="description">An array of one or more adapters that are installed on the system.</para>
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        public string[] Name
        {
            get
            {
                return szInput_Name;
            }
            set
            {
                szInput_Name = value;
            }
        }
        private string[] szInput_Name = null;

        /// <summary>
        /// <para type="description">An array of one or more profile settings on the adapters.</para>
        /// </summary>

        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        [ValidateNotNullOrEmpty]
        [ValidateSet(new string[] { "StandardServer", "WebServer", "VirtualizationServer", "StorageServer", "Storage+VirtualizationServer", "LowLatency" })]
        public string ProfileName
        {
            get
            {
                return szInput_ProfileName;
            }
            set
            {
                szInput_ProfileName = value;
            }
        }
        private string szInput_ProfileName = null;
        #endregion

        #region Cmdlet Processing Methods

        /// <summary>
        /// Runs once before any pipeline input, so the single query object is shared by every
        /// ProcessRecord call.
        /// </summary>
        protected override void BeginProcessing()
        {
            // Check if the current user has admin privileges.
            CommonCode.AdminCheck();
            CommonCode.ResetOutputIndex();
            //Create the object for intelNetQuery file
            IntelNetQueryObject = new IntelNetWMIQuery();
        }


        protected override void ProcessRecord()
        {
            // The adapter list is rebuilt on every record, from whichever of Name or Adapter was
            // bound for that record.
            SetCommonVariablesAndCheckForConflicts();
            // ProcessRecord runs once per piped record. Without this clear, adapters that failed
            // on an earlier record would be reported again.
            InvalidAdapterArrayList.Clear();
            string strWhereClause = null;
            foreach (ManagementObject ManagementObj in AdapterArrayList)
            {
                // Selects this adapter's settings and excludes any whose ExposeLevel equals
                // HIDDEN_SETTING.
                strWhereClause = IntelNetQueryObject.WQLWhereFormat(new string[] { "ParentId", "ExposeLevel" },
                                          new string[] { ManagementObj.GetPropertyValue("DeviceID").ToString(), Constants.HIDDEN_SETTING.ToString() },
                                          new string[] { "=", "!=" },
                                          new string[] { "AND" });
                // C# enum member names cannot contain '+', so "Storage+VirtualizationServer" has
                // to become "StorageVirtualizationServer" before Enum.Parse. This overwrites the
                // bound field itself. Repeating it for each adapter is harmless because no '+' is
                // left after the first pass.
                szInput_ProfileName = szInput_ProfileName.Replace("+", string.Empty);
                // Parsing ignores case, so "storagevirtualizationserver" also matches. The numeric
                // value of the enum member is what WQLSelectQuery receives as the profile filter.
                int profileNumber = Convert.ToInt32(Enum.Parse(typeof(perfProfileFilter), szInput_ProfileName, true));
                ManagementObject[] settingArray = IntelNetQueryObject.WQLSelectQuery("IANet_AdapterSetting", strWhereClause, profileNumber);

                // A null or empty result means the adapter does not support the profile. The
                // adapter is set aside so that results for the other adapters still get written.
                if (settingArray == null || settingArray.Length == 0)
                {
                    InvalidAdapterArrayList.Add(ManagementObj);
                    continue;
                }
                // Passing true enumerates the array, so each setting is emitted as a separate
                // pipeline object.
                WriteObject(settingArray, true);
            }

            // Errors are written only after all successful output, and they do not stop the
            // cmdlet.
            foreach (ManagementObject InvalidManagementObject in InvalidAdapterArrayList)
            {
                WriteError(new ErrorRecord(new Exception(String.Format(OutputMessages.ProfileNotSupported, InvalidManagementObject["Name"].ToString())),
                                                OutputMessages.GenericQuailifiedErrorID,
                                                ErrorCategory.InvalidOperation,
                                                InvalidManagementObject));
            }
        }


        //Description  :    Check for conflicting parameters
        protected void CheckForConflictingParameters()
        {
            // Name and Adapter are checked with bReqValue false; ProfileName is checked alone with
            // bReqValue true. Either failure aborts the record with InvalidParameterSet.
            bool bReqValue = false;

            if (!CommonCode.MutuallyExclusive(bReqValue, szInput_Name, moInput_Piped_Adapters))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
            bReqValue = true;

            if (!CommonCode.MutuallyExclusive(bReqValue, szInput_ProfileName))
            {
                throw new Exception(OutputMessages.InvalidParameterSet);
            }
        }

        /// <summary>
        /// Must run before the ProcessRecord loop, because it both validates the parameters and
        /// fills AdapterArrayList.
        /// </summary>
        protected void SetCommonVariablesAndCheckForConflicts()
        {
            //Check if the parameters are not in conflict
            CheckForConflictingParameters();

            //Get the adapter to be configured
            AdapterArrayList = IntelNetQueryObject.GetAdapterObjects(this, true, szInput_Name, moInput_Piped_Adapters);
        }

        #endregion
    }
}
