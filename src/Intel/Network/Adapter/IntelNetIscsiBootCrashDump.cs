/*
 * Reports and toggles whether iSCSI boot crash dumping is on, by reading or writing the
 * DumpMiniPort value on the iSCSI initiator key that CommonCode.GetIscsiInitiatorKey finds under
 * the device class key opened here. Both cmdlets demand administrator rights in BeginProcessing.
 * In ProcessRecord, both refuse to run unless CommonCode.isTheiSCSIOS reports true. The Get cmdlet
 * opens the keys read-only and prints an enabled or disabled message. The Set cmdlet opens them
 * writable, then writes "iSCSDump.sys" to enable or deletes the value to disable. Each cmdlet
 * disposes the keys it opened in its finally block.
 */
using System;
using System.Net.Sockets;
using System.Security;
using System.Management;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;

using Microsoft.Win32;

namespace Intel.Network.Adapter
{
    #region Get-IntelNetIscsiBootCrashDump
    /// <summary>
    /// This command returns the status of the crash dump switch for Intel IScsi Boot.
    /// </summary>

    [Cmdlet(VerbsCommon.Get, "IntelNetIscsiBootCrashDump", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class GetIntelNetIscsiBootCrashDump : PSCmdlet
    {
        /// <summary>
        /// Runs once before any record; a caller without administrator rights gets an exception,
        /// and ProcessRecord never runs.
        /// </summary>
        protected override void BeginProcessing()
        {
            if (CommonCode.AdminCheck() == false)
                throw (new Exception(OutputMessages.InvalidPrivileges));
        }

        protected override void ProcessRecord()
        {
            // Stays false unless DumpMiniPort matches exactly, so a missing key, a missing value
            // or any other text all count as disabled.
            bool IsSetEnabled = false;

            if (CommonCode.isTheiSCSIOS() == false)
            {
                throw (new Exception(OutputMessages.FailedGetISCSICrashDump));
            }
            // Declared outside the try so the finally block can dispose whichever keys were opened
            // before a failure.
            RegistryKey Class = null;
            RegistryKey subKeyInit = null;
            try
            {
                Class = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4D36E97B-E325-11CE-BFC1-08002BE10318}", false);
                // false asks for the subkey read-only, matching the read-only class key.
                subKeyInit = CommonCode.GetIscsiInitiatorKey(Class, false);
                if (subKeyInit != null)
                {
                    object KeyValue = subKeyInit.GetValue("DumpMiniPort");
                    if (KeyValue != null)
                    {
                        // Ordinal, case-sensitive comparison, so "ISCSDUMP.SYS" reads as disabled.
                        if (KeyValue.ToString().Equals("iSCSDump.sys"))
                        {
                            IsSetEnabled = true;
                        }
                    }
                }
                if (IsSetEnabled)
                    WriteObject(OutputMessages.SucessGetISCSICrashDump_Enable);
                else
                    WriteObject(OutputMessages.SucessGetISCSICrashDump_Disable);
            }
            catch
            {
                // Any exception while reading, such as denied registry access, is reported as
                // disabled rather than as an error.
                WriteObject(OutputMessages.SucessGetISCSICrashDump_Disable);
            }
            finally
            {
                if (Class != null)
                {
                    Class.Dispose();
                }
                if (subKeyInit != null)
                {
                    subKeyInit.Dispose();
                }
            }
        }
    }
    #endregion
    #region Set-IntelNetIscsiBootCrashDump
    [Cmdlet(VerbsCommon.Set, "IntelNetIscsiBootCrashDump", DefaultParameterSetName = "NameAndPass", SupportsShouldProcess = false, ConfirmImpact = ConfirmImpact.None)]
    public class SetIntelNetIscsiBootCrashDump : PSCmdlet
    {
        #region Parameters

        /// <summary>
        /// Backing fields for the two switches; both start false, so CheckForConflictingParameters
        /// can tell whether a switch was passed.
        /// </summary>
        bool bInput_Enable = false;
        [Parameter(ValueFromPipeline = false)]
        public SwitchParameter Enable { get { return this.bInput_Enable; } set { this.bInput_Enable = value; } }

        bool bInput_Disable = false;
        [Parameter(ValueFromPipeline = false)]
        public SwitchParameter Disable { get { return this.bInput_Disable; } set { this.bInput_Disable = value; } }
        #endregion

        protected override void BeginProcessing()
        {
            if (CommonCode.AdminCheck() == false)
                throw (new Exception(OutputMessages.InvalidPrivileges));
        }
        protected override void ProcessRecord()
        {
            // Checked before the OS test, so a bad switch combination fails first.
            CheckForConflictingParameters();

            if (CommonCode.isTheiSCSIOS() == false)
            {
                throw (new Exception(OutputMessages.FailedGetISCSICrashDump));
            }
            // Opened writable because GetIscsiInitiatorKey is asked for a writable subkey and
            // CheckISCSIInitiator receives this key.
            RegistryKey Class = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4D36E97B-E325-11CE-BFC1-08002BE10318}", true);
            RegistryKey subKeyInit = null;
            RegistryKey InitiatorDeviceKey = null;
            try
            {
                subKeyInit = CommonCode.GetIscsiInitiatorKey(Class, true);
                if (subKeyInit != null)
                {
                    if (bInput_Enable)
                    {
                        // Held only so the finally block can dispose the key it returns.
                        InitiatorDeviceKey = CommonCode.CheckISCSIInitiator(Class);
                        subKeyInit.SetValue("DumpMiniPort", "iSCSDump.sys");
                    }
                    else if (bInput_Disable)
                    {
                        // DeleteValue throws when the value is missing, so this guard lets
                        // disabling an already disabled setting succeed quietly.
                        if (subKeyInit.GetValue("DumpMiniPort") != null)
                        {
                            subKeyInit.DeleteValue("DumpMiniPort");
                        }
                    }
                    WriteObject(OutputMessages.SuccessSetISCSICrashDump);
                }
                else
                {
                    // A bare exception that just reaches the catch below, which turns a missing
                    // initiator key into the FailedSetISCSICrashDump message.
                    throw (new Exception());
                }
            }
            catch
            {
                // Every failure inside the try surfaces with this one message, whatever its cause;
                // the original exception is not kept.
                throw (new Exception(OutputMessages.FailedSetISCSICrashDump));
            }
            finally
            {
                if (Class != null)
                {
                    Class.Dispose();
                }
                if (subKeyInit != null)
                {
                    subKeyInit.Dispose();
                }
                if (InitiatorDeviceKey != null)
                {
                    InitiatorDeviceKey.Dispose();
                }
            }
        }
        /// <summary>
        /// Requires exactly one of -Enable and -Disable: passing both or neither throws
        /// InvalidParameterSet.
        /// </summary>
        protected void CheckForConflictingParameters()
        {
            //Validate the input
            //Note: Not all parameters are passed
            // Enable/Disable cannot go together
            if (bInput_Enable && bInput_Disable)
                throw (new Exception(OutputMessages.InvalidParameterSet));

            if (!bInput_Enable && !bInput_Disable)
                throw (new Exception(OutputMessages.InvalidParameterSet));
        }
    }
    #endregion
}
