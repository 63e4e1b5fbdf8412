/*
 * Creates VLANs on network adapters or adapter teams, chosen by name or by WMI object, and returns
 * the new VLAN objects. BeginProcessing checks for admin rights and the ANS install, then builds
 * the WMI query helper that every later step uses. ProcessRecord resolves the parents and joins
 * the VLAN IDs into one comma-separated list. For each parent it runs ValidateCreateVLAN, then
 * calls CreateMultipleVLANs on the 802.1Q VLAN service and looks up each returned VLAN path. A
 * failed parent gives a non-terminating error and the loop goes on, while created VLANs are held
 * back until EndProcessing writes them all.
 */
using System;
using System.Collections;
using System.Management.Automation;
using System.Management;
using Microsoft.Win32;
using Intel.PowerShell.Network.ANS;

namespace Intel.PowerShell.Network.VLAN
{
    /// <summary>
    /// Registered as Add-IntelNetVLAN, with ParentName as the default set. ShouldProcess is off, so
    /// no confirmation is asked before VLANs are created.
    /// </summary>
    [Cmdlet(VerbsCommon.Add, "IntelNetVLAN", DefaultParameterSetName = "ParentName", SupportsShouldProcess=false, ConfirmImpact=ConfirmImpact.None)]
    public class NewIntelNetVlan : PSCmdlet
    {
        // Input Fields
        [ValidateNotNullOrEmptyAttribute()]
        [Parameter(Mandatory = true, ValueFromPipeline = false, ParameterSetName="ParentName")]
        public string[] ParentName
        {
            get { return szInput_ParentName; }
            set { szInput_ParentName = value; }
        }

        /// <summary>
        /// Only this set takes pipeline input, so piped adapter or team objects select the Parent
        /// set.
        /// </summary>
        [ValidateNotNullOrEmptyAttribute()]
        [Parameter(Mandatory = true, ValueFromPipeline = true, ParameterSetName="Parent")]
        public ManagementObject[] Parent
        {
            get { return moInput_Parent; }
            set { moInput_Parent = value; }
        }

        /// <summary>
        /// Belongs to both sets. The elements are not parsed here; ProcessRecord joins them as
        /// given and sends them to WMI.
        /// </summary>
        [ValidateNotNullOrEmptyAttribute()]
        [Parameter(Mandatory = true, ValueFromPipeline = false, ParameterSetName="Parent")]
        [Parameter(Mandatory = true, ValueFromPipeline = false, ParameterSetName="ParentName")]
        public string[] VLANID
        {
            get { return szInput_VLANIDs; }
            set { szInput_VLANIDs = value; }
        }
        
        //Internal Objects        
        private ArrayList ParentArrayList = new ArrayList();      
        /// <summary>
        /// Fills up over every ProcessRecord call and is emptied only by EndProcessing, so output
        /// waits until all input is done.
        /// </summary>
        private ArrayList NewVlanArrayList = new ArrayList();      
        /// <summary>
        /// Set in BeginProcessing; ProcessRecord and SetCommonVariables expect it to be non-null.
        /// </summary>
        private IntelNetWMIQuery    IntelNetQueryObject = null;

        //Internal Fields
        private string[]            szInput_ParentName = null;
        private ManagementObject[]  moInput_Parent = null;
        private string[]            szInput_VLANIDs = null;
 
        /// <summary>
        /// Both checks run before any WMI work, so a failing check stops the cmdlet before anything
        /// changes.
        /// </summary>
        protected override void BeginProcessing()
        {
            CommonCode.AdminCheck();
            CommonCode.ANSInstallCheck();
            
            // Initialize output index 
            CommonCode.ResetOutputIndex();

            // Create an wmi query object
            IntelNetQueryObject = new IntelNetWMIQuery();
        }
    
                                    
        /// <summary>
        /// Runs once per pipeline record, or once when no pipeline input is given.
        /// </summary>
        protected override void ProcessRecord()
        {
           
            // Set common variables
            SetCommonVariables();

            // Merge VLANID array to string with comma as separator
            string szVLANList = szInput_VLANIDs[0];
            // For {"10","20"} the loop gives "10,20"; with one element the loop is skipped and no
            // comma is added.
            for (int i = 1; i < szInput_VLANIDs.Length; i++)
            {
                szVLANList += ",";
                szVLANList += szInput_VLANIDs[i];
            }

            // Each parent gets its own try block, so one failure does not stop the remaining
            // parents.
            foreach (ManagementObject moParentObject in ParentArrayList)
            {
                // Obtain destination service
                ManagementObject moAdapter = null;
                ManagementObject moVlanService = null;
                // Declared outside the try so the catch block can report the validation message
                // text.
                ManagementBaseObject moStopMessage = null;

                try
                {
                    // Get Team of Adapters
                    if (CommonCode.ValidateClass(moParentObject,"IANet_TeamOfAdapters"))
                    {
                        // Get Logical Adapter
                        string szWhere = IntelNetQueryObject.WQLWhereFormat(new string[]{"DeviceID"}, new string[] {moParentObject.GetPropertyValue("Name").ToString()}, new string[] {"="}, null);
                        // For a team, the logical adapter whose DeviceID equals the team's Name is
                        // looked up, and the VLAN service comes from that adapter.
                        moAdapter = CommonCode.First(this.IntelNetQueryObject.WQLSelectQuery("IANet_LogicalEthernetAdapter", szWhere, -1));

                        // Get VLAN Service
                        ManagementObjectCollection moVLANServices = IntelNetQueryObject.AssociationQuery(moAdapter.Path.Path.ToString(),"ResultClass = IANet_802dot1QVLANService");
                        moVlanService = CommonCode.GetFirstItem(moVLANServices);
                        // Count is checked only after GetFirstItem. An empty result throws into
                        // the catch, which writes the generic add-VLAN failure.
                        if(moVLANServices.Count == 0)
                        {
                            throw new Exception();
                        }

                        // Perform the requirement check
                        ManagementBaseObject InParam = moVlanService.GetMethodParameters("ValidateCreateVLAN");
                        InParam.SetPropertyValue("VLANNumbers", szVLANList);
                        // Validation is asked for with automatically generated VLAN names.
                        InParam.SetPropertyValue("Name", "AutoGenerateVlanNames");
                        ManagementBaseObject retObj = IntelNetQueryObject.InvokeMethod(moVlanService,"ValidateCreateVLAN",InParam, -1);

                        // Get the output message
                        moStopMessage = CommonCode.GetStopMessage(retObj);
                        // A stop message means validation refused the request; throwing lets the
                        // catch report that message's MessageText.
                        if(moStopMessage != null)
                        {
                            throw new Exception();
                        }
                    }
                    else
                    {
                        // Get VLAN Service
                        moAdapter = moParentObject;

                        // Perform the requirement check
                        ManagementBaseObject InParam = moAdapter.GetMethodParameters("ValidateCreateVLAN");
                        InParam.SetPropertyValue("VLANNumbers", szVLANList);
                        InParam.SetPropertyValue("Name", "AutoGenerateVlanNames");
                        ManagementBaseObject retObj = IntelNetQueryObject.InvokeMethod(moAdapter, "ValidateCreateVLAN", InParam, -1);
                        
                        // Get the output message
                        moStopMessage = CommonCode.GetStopMessage(retObj);
                        if(moStopMessage != null)
                        {
                            throw new Exception();
                        }

                        // Get VLAN Service
                        ManagementObjectCollection moVLANServices = IntelNetQueryObject.AssociationQuery(moAdapter.Path.Path.ToString(),"ResultClass = IANet_802dot1QVLANService");
                        moVlanService = CommonCode.GetFirstItem(moVLANServices);
                        if(moVLANServices.Count == 0)
                        {
                            throw new Exception();
                        }                       
                    }

                    // Create VLAN(s)
                    ManagementBaseObject BaseObjectOut = null;
                    ManagementBaseObject InParam2 = moVlanService.GetMethodParameters("CreateMultipleVLANs");
                    InParam2.SetPropertyValue("VLANNumbers", szVLANList);
                    // Only the VLAN numbers are passed; creation uses no name here.
                    BaseObjectOut = IntelNetQueryObject.InvokeMethod(moVlanService, "CreateMultipleVLANs", InParam2, -1);

                    // Get new created VLAN path
                    string[] NewVLANpath = (string[])BaseObjectOut.GetPropertyValue("VLANpath");

                    foreach(string VLANpath in NewVLANpath)
                    {
                        // Get new VLAN path object
                        ManagementObject moNewVLAN = IntelNetQueryObject.PathQuery(VLANpath);
                        NewVlanArrayList.Add(moNewVLAN);
                    }
                
                }
                catch
                {
                    // Any exception ends up here, including ones thrown by the WMI calls. The
                    // specific text is used only when a stop message was captured.
                    if(moStopMessage != null)
                    {
                        WriteError(new ErrorRecord(new Exception(moStopMessage.GetPropertyValue("MessageText").ToString()), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, moAdapter));
                    }
                    else
                    {
                        WriteError(new ErrorRecord(new Exception(OutputMessages.FailedToAddVlan), OutputMessages.GenericQuailifiedErrorID, ErrorCategory.InvalidOperation, moAdapter));
                    }
                    
                }
                finally
                {
                    // clean up
                    IntelNetQueryObject.CleanUp();
                }
            }
        }
        
        protected override void EndProcessing()
        {
            foreach(ManagementObject moNewVLAN in NewVlanArrayList)
            {
                // With enumeration on, a collection result is written as its separate items.
                WriteObject(moNewVLAN,true);
            }                  
        }

        // Set common variables
        protected void SetCommonVariables()
        {
                        // Runs on every ProcessRecord, so each pipeline record resolves only its
                        // own parents; the assignment below then replaces the list anyway.
                        ParentArrayList.Clear();
             

            // Obtain destination object, either Port or Team Object
            ParentArrayList = IntelNetQueryObject.GetParentObject(this,false,szInput_ParentName,moInput_Parent);
                                                            
        }

    }
}
