/*
 * Holds a lock handle on the IANet_NetService object and builds CIM operation options that tag
 * later calls with that handle. BeginLock queries the service, invokes beginApply and keeps the
 * returned ClientSetHandle. The option builders then stamp that handle as the ClientSetId custom
 * option, which GetEnumerationOptions does only when bLocked is true. RemoveLock passes the same
 * handle back to the service's Apply method. BeginLock must run first, because until then the
 * handle is 0 and the service reference is null.
 */
using System;
using Microsoft.Management;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;

namespace Intel.Network
{
    public class IntelNetWMILockObject
    {
        /// <summary>
        /// Handle returned by beginApply, and 0 until BeginLock succeeds.
        /// </summary>
        private uint IntelNetLockObject = 0;
        private CimInstance IntelNetService = null;

        public IntelNetWMILockObject()
        {
        }

        /// <summary>
        /// Takes the first IANet_NetService instance, and the parsed handle is reused by RemoveLock
        /// and every options builder.
        /// </summary>
        public void BeginLock(IntelNetWMIQuery IntelNetQueryObject)
        {
            // Query for the service object
            IntelNetService = CommonCode.First<CimInstance>(IntelNetQueryObject.WQLSelectQuery("IANet_NetService"));

            // Prepare Begin Apply
            CimMethodResult BeginResult = IntelNetQueryObject.Session.InvokeMethod( IntelNetService, "beginApply", null);

            // Get our opaque locking parameter
            IntelNetLockObject = Convert.ToUInt32(BeginResult.OutParameters["ClientSetHandle"].Value.ToString().Trim());
        }

        public void RemoveLock(IntelNetWMIQuery IntelNetQueryObject)
        {
            // Prepare End Apply
            CimMethodParametersCollection EndInputs = new CimMethodParametersCollection();
            EndInputs.Add(CimMethodParameter.Create("ClientSetHandle", IntelNetLockObject, CimFlags.In));

            // Apply receives the handle from BeginLock, and the stored handle and service are not
            // cleared afterward, so the builders keep returning the same ClientSetId.
            IntelNetQueryObject.InvokeMethod(IntelNetService, "Apply", EndInputs);
        }

        public CimOperationOptions GetPutOptions()
        {
            CimOperationOptions PutOptions = new CimOperationOptions();
            // The false argument marks the option as not mandatory for the provider.
            PutOptions.SetCustomOption("ClientSetId", IntelNetLockObject, false);
            return PutOptions;
        }

        public CimOperationOptions GetDeleteOptions()
        {
            CimOperationOptions DeleteOptions = new CimOperationOptions();
            DeleteOptions.SetCustomOption("ClientSetId", IntelNetLockObject, false);
            return DeleteOptions;
        }

        public CimOperationOptions GetInvokeMethodOptions( int context = -1)
        {
            CimOperationOptions InvokeOptions = new CimOperationOptions();
            InvokeOptions.SetCustomOption("ClientSetId", IntelNetLockObject, false);

            // With the default context of -1, only ClientSetId is set, and any other value also
            // requests extension data and passes the context as IANet_PartialData.
            if( context != -1 )
            {
                InvokeOptions.SetCustomOption("GET_EXT_CLIENT_REQUEST", true, false);
                InvokeOptions.SetCustomOption("GET_EXTENSIONS", true, false);
                InvokeOptions.SetCustomOption("IANet_PartialData", context, false);
            }
            return InvokeOptions;
        }

        public CimOperationOptions GetEnumerationOptions( bool bLocked, int context = -1)
        {
            CimOperationOptions EnumerateOptions = new CimOperationOptions();
            // Unlike the other builders, ClientSetId is optional here, while IANet_PartialData is
            // sent even when the context is -1.
            if( bLocked == true )
            {
                EnumerateOptions.SetCustomOption("ClientSetId", IntelNetLockObject, false);
            }
            EnumerateOptions.SetCustomOption("GET_EXTENSIONS", true, false);
            EnumerateOptions.SetCustomOption("IANet_PartialData", context, false);

            return EnumerateOptions;
        }

        public CimOperationOptions GetObjectGetOptions()
        {
            CimOperationOptions GetObjectOptions = new CimOperationOptions();
            GetObjectOptions.SetCustomOption("ClientSetId", IntelNetLockObject, false);
            return GetObjectOptions;
        }
    }
}
