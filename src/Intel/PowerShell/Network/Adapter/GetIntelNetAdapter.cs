/*
 * Get-IntelNetAdapter checks for administrator rights and opens an IntelNetWMIQuery on the
 * root\intelncs2 namespace. It then fetches adapter objects for each pipeline record through
 * GetAdapterObjects, using the Name values (null when Name is omitted), writes them and calls
 * CleanUp.
 */
using System.IO;
using System.Management;
using System.Management.Automation;
using System.Collections.Generic;
using Microsoft.Management.Infrastructure;

// Adapter Commandlets File
namespace Intel.PowerShell.Network.Adapter {
    //--------------------------------------------------------------------
    // Get-IntelNetAdapter
    //--------------------------------------------------------------------
    [Cmdlet(VerbsCommon.Get, "IntelNetAdapter", DefaultParameterSetName = "NameAndPass")]
    public class GetIntelNetAdapter : PSCmdlet {

        protected override void BeginProcessing() {
            CommonCode.AdminCheck();
            IntelNetQueryObject = new IntelNetWMIQuery("root\\intelncs2");
        }
        protected override void ProcessRecord() {
            SetCommonVariables();
            // The true argument enumerates the list, so each adapter goes down the pipeline as a
            // separate object.
            WriteObject(AdapterList, true);
            IntelNetQueryObject.CleanUp();
        }
        protected void SetCommonVariables(){
            // Piped adapters are passed as null because Name is the only selector this cmdlet
            // declares.
            AdapterList = IntelNetQueryObject.GetAdapterObjects(this, true, szInput_Name, null);
        }
        
        // Parameter Variables
        private List<CimInstance> AdapterList = new List<CimInstance>();
        private IntelNetWMIQuery IntelNetQueryObject = null;

        private string[] szInput_Name = null;
        [ValidateNotNullOrEmptyAttribute()]
        [Parameter(Mandatory = false, ValueFromPipeline = false)]
        public string[] Name {
            set { szInput_Name = value; }
            get { return szInput_Name; }
        }

    }
}
