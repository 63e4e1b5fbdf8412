using Xunit;

namespace IntelNetCmdlets.Tests
{
    // Get-IntelNetFcoeFabric/VLAN/Port/Target/Lun, Get/Set-IntelNetFcoeSetting, Add/Remove-IntelNetFcoeVirtualPort
    public class FcoeTests
    {
        private const string X710 = "'Intel(R) Ethernet Converged Network Adapter X710'";
        /// <summary>
        /// The second X710 has no FCoE. It is silently skipped when not named but gives
        /// FCoERequired when named.
        /// </summary>
        private const string NoFcoe = "'Intel(R) Ethernet Converged Network Adapter X710 #2'";
        private const string FCoERequired = "The adapter does not support Fibre Channel over Ethernet (FCoE), or FCoE is not installed.";

        [Fact]
        public void GetFabricAndVlanListTheFcoeAdaptersObjects()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                Assert.Equal(new[] { "20:01:00:05:73:A2:B5:41", "20:02:00:05:73:C8:10:7E" }, ps.Values("Get-IntelNetFcoeFabric", "FabricName"));
                Assert.Empty(ps.Errors);                                    // adapters without FCoE are skipped when not named
                // The fabric wildcard narrows the X710's two fabrics to one, whose VLAN is 1003.
                Assert.Equal(new[] { "1003" }, ps.Values("Get-IntelNetFcoeFabric -Name " + X710 + " -FabricName '20:02*'", "VLANID"));
                Assert.Equal(new[] { "1002", "1003" }, ps.Values("Get-IntelNetAdapter -Name " + X710 + " | Get-IntelNetFcoeVLAN", "VLANID"));
                // -VLANID alone searches every FCoE adapter; the one match maps back to the second
                // fabric.
                Assert.Equal(new[] { "20:02:00:05:73:C8:10:7E" }, ps.Values("Get-IntelNetFcoeVLAN -VLANID 1003", "FabricName"));

                ps.Run("Get-IntelNetFcoeVLAN -Name " + NoFcoe);
                // Unlike the unnamed calls above, naming the no-FCoE adapter is reported as an
                // error.
                Assert.Equal(new[] { FCoERequired }, ps.Errors);
            }
        }

        [Fact]
        public void GetPortFiltersByWorldWidePortNameAndFabric()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                Assert.Equal(new[] { "20:00:A0:36:9F:4E:21:00", "20:00:A0:36:9F:4E:21:80" }, ps.Values("Get-IntelNetFcoePort -Name " + X710, "WorldWidePortName"));
                // Port :80 sits on fabric 20:02, and port :00 on fabric 20:01, as the -Fabric call
                // below confirms.
                Assert.Equal(new[] { "20:02:00:05:73:C8:10:7E" }, ps.Values("Get-IntelNetFcoePort -WorldWidePortName '*:80'", "FabricName"));
                // The fabric object from Get-IntelNetFcoeFabric selects the ports on that fabric.
                Assert.Equal(new[] { "20:00:A0:36:9F:4E:21:00" }, ps.Values("Get-IntelNetFcoePort -Fabric (Get-IntelNetFcoeFabric -FabricName '20:01*')", "WorldWidePortName"));
            }
        }

        [Fact]
        public void GetTargetAndLunFollowTheGivenPortsAndTargets()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                Assert.Equal(3, ps.Values("Get-IntelNetFcoeTarget", "WorldWidePortName").Length);
                // Two of the three targets are reached through port :21:00; the third lies behind
                // port :80.
                Assert.Equal(new[] { "50:06:01:60:3E:A0:12:9C", "50:06:01:68:3E:A0:12:9C" },
                             ps.Values("Get-IntelNetFcoeTarget -Port (Get-IntelNetFcoePort -WorldWidePortName '*:21:00')", "WorldWidePortName"));
                Assert.Equal(new[] { "0", "1" }, ps.Values("Get-IntelNetFcoeLun -Target (Get-IntelNetFcoeTarget -WorldWidePortName '50:06:01:60:*')", "ID"));
                // Two LUNs with ID 0 exist on the X710, one under each of two targets.
                Assert.Equal(new[] { "0", "0" }, ps.Values("Get-IntelNetFcoeLun -Name " + X710 + " -ID 0", "ID"));

                // Port objects passed as -Target are refused one by one: two ports give two
                // identical errors and no LUNs.
                ps.Run("Get-IntelNetFcoeLun -Target (Get-IntelNetFcoePort)");
                Assert.Equal(new[] { "The Target object is not valid for this cmdlet.", "The Target object is not valid for this cmdlet." }, ps.Errors);
            }
        }

        [Fact]
        public void FcoeSettingIsReadSetAndReset()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                Assert.Equal(new[] { "LinkDownTimeout", "MaxFrameSize" }, ps.Values("Get-IntelNetFcoeSetting -Name " + X710, "RegistryKeyword"));   // ExposeLevel 3 hidden
                Assert.Equal(new[] { "2048 Bytes" }, ps.Values("Get-IntelNetFcoeSetting -DisplayName 'Maximum Frame Size'", "DisplayValue"));

                // The Get after the Set reads 60 back without -Name, since only the X710 has FCoE
                // settings.
                Assert.Equal(new[] { "60" }, ps.Values("Set-IntelNetFcoeSetting -Name " + X710 + " -RegistryKeyword LinkDownTimeout -RegistryValue 60", "CurrentValue"));
                Assert.Equal(new[] { "60" }, ps.Values("Get-IntelNetFcoeSetting -RegistryKeyword LinkDownTimeout", "CurrentValue"));
                Assert.Equal(new[] { "2112" }, ps.Values("Set-IntelNetFcoeSetting -Name " + X710 + " -DisplayName 'Maximum Frame Size' -DisplayValue '2112 Bytes'", "CurrentValue"));

                // Resetting all piped FCoE settings writes their defaults in keyword order: 30 for
                // LinkDownTimeout and '2048 Bytes' for MaxFrameSize. This also restores them for
                // later tests.
                Assert.Equal(new[] { "30", "2048 Bytes" }, ps.Values("Get-IntelNetFcoeSetting | Set-IntelNetFcoeSetting -Reset", "DisplayValue"));
            }
        }

        [Fact]
        public void SetFcoeSettingReportsRefusedValuesAndWrongTargets()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                ps.Run("Get-IntelNetFcoeSetting -RegistryKeyword LinkDownTimeout | Set-IntelNetFcoeSetting -RegistryValue 500");
                Assert.Single(ps.Errors);
                Assert.Contains("'500' is not valid", ps.Errors[0]);            // the provider's stop message
                // The refused 500 leaves the timeout at its default 30.
                Assert.Equal(new[] { "30" }, ps.Values("Get-IntelNetFcoeSetting -RegistryKeyword LinkDownTimeout", "CurrentValue"));

                ps.Run("Set-IntelNetFcoeSetting -Name " + NoFcoe + " -RegistryKeyword LinkDownTimeout -RegistryValue 60");
                Assert.Equal(new[] { FCoERequired }, ps.Errors);

                // An adapter setting piped into the FCoE cmdlet is refused by object type, not by
                // keyword.
                ps.Run("Get-IntelNetAdapterSetting -Name " + X710 + " -RegistryKeyword '*RSS' | Set-IntelNetFcoeSetting -RegistryValue 1");
                Assert.Equal(new[] { "The Setting object is not valid for this cmdlet." }, ps.Errors);
            }
        }

        [Fact]
        public void VirtualPortIsAddedListedAndRemoved()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                // An explicitly given world-wide name becomes a port of type Virtual.
                Assert.Equal(new[] { "Virtual" }, ps.Values("Add-IntelNetFcoeVirtualPort -Name " + X710 + " -WorldWidePortName '20:00:A0:36:9F:4E:21:10'", "PortType"));
                // -Generate creates the name itself; the exact value is checked, so the generated
                // name is fixed for this machine.
                Assert.Equal(new[] { "10:00:A0:36:9F:4E:21:01" }, ps.Values("Get-IntelNetAdapter -Name " + X710 + " | Add-IntelNetFcoeVirtualPort -Generate", "WorldWidePortName"));
                // The virtual ports are listed in the order they were added.
                Assert.Equal(new[] { "20:00:A0:36:9F:4E:21:10", "10:00:A0:36:9F:4E:21:01" }, ps.Values("Get-IntelNetFcoePort -Name " + X710 + " | Where-Object { $_.PortType -eq 'Virtual' }", "WorldWidePortName"));

                ps.Run("Remove-IntelNetFcoeVirtualPort -Name " + X710 + " -WorldWidePortName '20:00:A0:36:9F:4E:21:10'");
                // A port object from Get-IntelNetFcoePort works as well as a name for removal.
                ps.Run("Remove-IntelNetFcoeVirtualPort -Port (Get-IntelNetFcoePort -WorldWidePortName '10:*')");
                Assert.Empty(ps.Errors);
                // Two ports remain: the two physical ones, as both virtual ports are gone.
                Assert.Equal(2, ps.Values("Get-IntelNetFcoePort -Name " + X710, "WorldWidePortName").Length);
            }
        }

        [Fact]
        public void VirtualPortChangesReportRefusalsAndMissingFcoe()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                // A name already used by a physical port cannot be added again, and that physical
                // port cannot be removed as virtual.
                ps.Run("Add-IntelNetFcoeVirtualPort -Name " + X710 + " -WorldWidePortName '20:00:A0:36:9F:4E:21:00'");
                Assert.Equal(new[] { "The adapter already has the FCoE port 20:00:A0:36:9F:4E:21:00." }, ps.Errors);   // the provider's stop message
                ps.Run("Remove-IntelNetFcoeVirtualPort -Name " + X710 + " -WorldWidePortName '20:00:A0:36:9F:4E:21:00'");
                Assert.Equal(new[] { "The adapter has no FCoE virtual port 20:00:A0:36:9F:4E:21:00." }, ps.Errors);
                ps.Run("Add-IntelNetFcoeVirtualPort -Name " + NoFcoe + " -Generate");
                Assert.Equal(new[] { FCoERequired }, ps.Errors);
                // -Generate and an explicit -WorldWidePortName exclude each other.
                ps.Run("Add-IntelNetFcoeVirtualPort -Name " + X710 + " -Generate -WorldWidePortName '20:00:A0:36:9F:4E:21:11'");
                Assert.Equal(new[] { "The parameters given cannot be used together, or a required parameter is missing." }, ps.Errors);
                // None of the refused calls added a port; the machine-wide count is still the two
                // physical ports.
                Assert.Equal(2, ps.Values("Get-IntelNetFcoePort", "WorldWidePortName").Length);
            }
        }
    }
}
