/*
 * Holds a lock handle for a batch of changes made through an IntelNetWMIQuery session, and builds
 * the CIM options that attach that handle to later operations. BeginLock gets the handle from the
 * IANet_NetService instance's beginApply method, and RemoveLock passes it back through Apply. The
 * option builders copy the handle into a "ClientSetId" custom option. Before BeginLock runs, they
 * carry the field's initial value instead.
 */
using System;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;

namespace Intel.PowerShell.Network
{
    public class IntelNetWMILockObject
    {
        /* Data Members - Begin */
        private UInt32 IntelNetLockObject = 0;
        private CimInstance IntelNetService = null;
        /* Data Members - End */

        /* Member Functions - Begin */

        public IntelNetWMILockObject()
        {
        }

        /// <summary>
        /// This method takes a lock on the WMI interface for future make changes
        /// </summary>
        /// <param name="IntelNetQueryObject"></param>
        public void BeginLock(IntelNetWMIQuery IntelNetQueryObject)
        {
            // A null where clause picks the first IANet_NetService instance. It is kept in a field
            // because RemoveLock must call Apply on that same instance.
            IntelNetService = CommonCode.First(IntelNetQueryObject.WQLSelectQuery("IANet_NetService", null, -1));

            // beginApply takes no input parameters; its ClientSetHandle output is the lock handle.
            CimMethodResult OutputStatus = IntelNetQueryObject.Session.InvokeMethod(IntelNetService, "beginApply", null);

            // The value is read as text and trimmed before conversion. Convert.ToUInt32 throws if
            // the text is not a number or does not fit in 32 bits.
            IntelNetLockObject = Convert.ToUInt32(OutputStatus.OutParameters["ClientSetHandle"].Value.ToString().Trim());
        }

        public void RemoveLock(IntelNetWMIQuery IntelNetQueryObject)
        {
            CimMethodParametersCollection InputParameter = new CimMethodParametersCollection();
            InputParameter.Add(CimMethodParameter.Create("ClientSetHandle", IntelNetLockObject, Microsoft.Management.Infrastructure.CimFlags.In));
            // IntelNetService is only set by BeginLock, so BeginLock must run first on this
            // object.
            IntelNetQueryObject.InvokeMethod(IntelNetService, "Apply", InputParameter);
        }

        public CimOperationOptions GetPutOptions()
        {
            CimOperationOptions InterfaceOptions = new CimOperationOptions();
            InterfaceOptions.SetCustomOption("ClientSetId", IntelNetLockObject, false);
            return InterfaceOptions;
        }

        public CimOperationOptions GetDeleteOptions()
        {
            CimOperationOptions InterfaceOptions = new CimOperationOptions();
            InterfaceOptions.SetCustomOption("ClientSetId", IntelNetLockObject, false);
            return InterfaceOptions;
        }

        public CimOperationOptions GetInvokeMethodOptions(int context = -1)
        {
            CimOperationOptions InterfaceOptions = new CimOperationOptions();
            InterfaceOptions.SetCustomOption("ClientSetId", IntelNetLockObject, false);
            // The default context of -1 adds only ClientSetId. Any other value also requests
            // extensions and passes the context as IANet_PartialData.
            if (context != -1)
            {
                InterfaceOptions.SetCustomOption("GET_EXT_CLIENT_REQUEST", true, false);
                InterfaceOptions.SetCustomOption("GET_EXTENSIONS", true, false);
                InterfaceOptions.SetCustomOption("IANet_PartialData", context, false);
            }
            return InterfaceOptions;
        }

        public CimOperationOptions GetEnumerationOptions(bool bLocked, int context=-1)
        {
            CimOperationOptions InterfaceOptions = new CimOperationOptions();
            // When bLocked is false, ClientSetId is left out, but GET_EXTENSIONS and
            // IANet_PartialData are still set, even when the context is -1.
            if(bLocked)
            {
                InterfaceOptions.SetCustomOption("ClientSetId", IntelNetLockObject, false);
            }
            InterfaceOptions.SetCustomOption("GET_EXTENSIONS", true, false);
            InterfaceOptions.SetCustomOption("IANet_PartialData", context, false);
            return InterfaceOptions;
        }

        public CimOperationOptions GetObjectGetOptions()
        {
            CimOperationOptions InterfaceOptions = new CimOperationOptions();
            InterfaceOptions.SetCustomOption("ClientSetId", IntelNetLockObject, false);
            return InterfaceOptions;
        }

        /* Member Functions - End */
    }
}
