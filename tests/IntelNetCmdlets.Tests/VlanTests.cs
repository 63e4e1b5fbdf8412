/*
 * Exercises the VLAN cmdlets through a PowerShellHost. Each test opens its own host and wraps its
 * steps in try/finally. Tests add VLANs on 'Ethernet 1', and RemoveMine pipes the Mine query into
 * Remove-IntelNetVLAN, so the existing VLAN 100 on 'Ethernet 3' stays. The team test instead
 * removes its team VT. Values are compared as strings, and refused commands are followed by reads
 * showing that the VLANs and their Jumbo Packet settings are unchanged.
 */
using Xunit;

namespace IntelNetCmdlets.Tests
{
    // Get/Add/Remove/Set-IntelNetVLAN, Get/Set-IntelNetVLANJumboPacket on adapter and team parents.
    // The machine has one VLAN (100, on Ethernet 3); the tests add theirs on Ethernet 1 and remove them again.
    public class VlanTests
    {
        /// <summary>
        /// Already quoted for splicing into scripts. Used as -ParentName, it names the same adapter
        /// as 'Ethernet 1', and the error messages quote it the same way.
        /// </summary>
        private const string X710 = "'Intel(R) Ethernet Converged Network Adapter X710'";
        /// <summary>
        /// Reads the VLANs on 'Ethernet 1'. Tests use it alone, append ' -VLANID n', or pipe its
        /// output into another cmdlet.
        /// </summary>
        private const string Mine = "Get-IntelNetVLAN -ParentName 'Ethernet 1'";

        private static void RemoveMine(PowerShellHost ps)
        {
            // Removes every VLAN under 'Ethernet 1' and leaves VLAN 100 on 'Ethernet 3'.
            ps.Run(Mine + " | Remove-IntelNetVLAN");
        }

        [Fact]
        public void AddCreatesVlansOnNamedAndPipedParents()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                try
                {
                    // An ID list creates one VLAN per ID, named VLAN followed by the ID.
                    Assert.Equal(new[] { "VLAN10", "VLAN20" }, ps.Values("Add-IntelNetVLAN -ParentName " + X710 + " -VLANID 10,20", "VLANName"));
                    // A piped adapter works as the parent. VLANNumber and VLANID both read back as
                    // the same number.
                    Assert.Equal(new[] { "30" }, ps.Values("Get-IntelNetAdapter -Name " + X710 + " | Add-IntelNetVLAN -VLANID 30", "VLANNumber"));
                    Assert.Equal(new[] { "10", "20", "30" }, ps.Values(Mine, "VLANID"));

                    // The mixed list 40,20 returns nothing because 20 is taken. The re-read still
                    // shows 10, 20 and 30, so 40 was not created either.
                    Assert.Empty(ps.Values("Add-IntelNetVLAN -ParentName 'Ethernet 1' -VLANID 40,20", "VLANName"));
                    Assert.Equal(new[] { "The VLAN ID 20 is already in use on 'Intel(R) Ethernet Converged Network Adapter X710'." }, ps.Errors);
                    Assert.Equal(new[] { "10", "20", "30" }, ps.Values(Mine, "VLANNumber"));
                }
                finally { RemoveMine(ps); }
            }
        }

        [Fact]
        public void VlansOnATeamAreMadeThroughItsVlanServiceAndGoWithTheTeam()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                try
                {
                    // Team VT takes 'Ethernet 1' and 'Ethernet 2', and the team name then serves
                    // as -ParentName.
                    ps.Run("New-IntelNetTeam -TeamMemberNames 'Ethernet 1','Ethernet 2' -TeamMode AdapterFaultTolerance -TeamName VT");
                    Assert.Equal(new[] { "VLAN10", "VLAN20" }, ps.Values("Add-IntelNetVLAN -ParentName VT -VLANID 10,20", "VLANName"));
                    // Renumbers and renames in one call. Later steps address the VLAN by its new
                    // ID, 11.
                    Assert.Equal(new[] { "eleven" }, ps.Values("Set-IntelNetVLAN -ParentName VT -VLANID 10 -NewVLANID 11 -NewVLANName eleven", "VLANName"));
                    Assert.Equal(new[] { "9014" }, ps.Values("Set-IntelNetVLANJumboPacket -ParentName VT -VLANID 11 -DisplayValue '9014 Bytes'", "CurrentValue"));
                    ps.Run("Remove-IntelNetVLAN -ParentName VT -VLANID 11");
                    Assert.Equal(new[] { "20" }, ps.Values("Get-IntelNetVLAN -ParentName VT", "VLANNumber"));
                    Assert.Empty(ps.Errors);

                    // Once the team is gone, only VLAN 100 remains in the full list, so VLAN 20
                    // went with VT. The finally block repeats the removal in case an assertion
                    // failed earlier.
                    ps.Run("Remove-IntelNetTeam -TeamName VT");
                    Assert.Equal(new[] { "100" }, ps.Values("Get-IntelNetVLAN", "VLANNumber"));
                }
                finally { ps.Run("Remove-IntelNetTeam -TeamName VT"); }
            }
        }

        [Fact]
        public void GetListsAllVlansOrThoseOfParentsAndIds()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                try
                {
                    ps.Run("Add-IntelNetVLAN -ParentName 'Ethernet 1' -VLANID 10,100");
                    // VLAN100 on 'Ethernet 3' comes before the two VLANs on 'Ethernet 1', so the
                    // name VLAN100 appears once per parent.
                    Assert.Equal(new[] { "VLAN100", "VLAN10", "VLAN100" }, ps.Values("Get-IntelNetVLAN", "VLANName"));
                    Assert.Equal(new[] { "VLAN10", "VLAN100" }, ps.Values("Get-IntelNetVLAN -ParentName " + X710, "VLANName"));
                    Assert.Equal(new[] { "100", "100" }, ps.Values("Get-IntelNetVLAN -VLANID 100", "VLANNumber"));
                    // The parent and ID filters combine. 10 is not on 'Ethernet 3', so only 100 is
                    // returned, and without error.
                    Assert.Equal(new[] { "100" }, ps.Values("Get-IntelNetVLAN -ParentName 'Ethernet 3' -VLANID 100,10", "VLANNumber"));
                    Assert.Empty(ps.Errors);
                }
                finally { RemoveMine(ps); }
            }
        }

        [Fact]
        public void SetRenumbersAndRenamesNamedAndPipedVlans()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                try
                {
                    ps.Run("Add-IntelNetVLAN -ParentName 'Ethernet 1' -VLANID 10");
                    Assert.Equal(new[] { "Eleven" }, ps.Values("Set-IntelNetVLAN -ParentName 'Ethernet 1' -VLANID 10 -NewVLANID 11 -NewVLANName 'Eleven'", "VLANName"));
                    Assert.Equal(new[] { "11" }, ps.Values(Mine, "VLANID"));
                    Assert.Equal(new[] { "Eleven" }, ps.Values(Mine, "VLANName"));

                    // piped, filtered by -VLANID on the number read back (stored as UInt32 though written as Int64)
                    Assert.Equal(new[] { "12" }, ps.Values(Mine + " | Set-IntelNetVLAN -VLANID 11 -NewVLANID 12", "VLANNumber"));
                    // After renumbering, no VLAN has ID 11, so the piped Set matches nothing. The
                    // next read shows the name is still Eleven.
                    Assert.Empty(ps.Values(Mine + " | Set-IntelNetVLAN -VLANID 11 -NewVLANName 'None'", "VLANName"));
                    Assert.Equal(new[] { "Eleven" }, ps.Values(Mine + " -VLANID 12", "VLANName"));
                    Assert.Empty(ps.Errors);
                }
                finally { RemoveMine(ps); }
            }
        }

        [Fact]
        public void JumboPacketIsReadSetAndReset()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                try
                {
                    ps.Run("Add-IntelNetVLAN -ParentName 'Ethernet 1' -VLANID 10,20");
                    // New VLANs start Disabled, which later reads show as CurrentValue 1514. VLAN
                    // 100 on 'Ethernet 3' already holds 9014.
                    Assert.Equal(new[] { "Disabled", "Disabled" }, ps.Values("Get-IntelNetVLANJumboPacket -ParentName 'Ethernet 1'", "DisplayValue"));
                    Assert.Equal(new[] { "9014" }, ps.Values("Get-IntelNetVLAN -VLANID 100 | Get-IntelNetVLANJumboPacket", "CurrentValue"));

                    // Set by display value returns the registry value, and set by registry value
                    // returns the display value.
                    Assert.Equal(new[] { "9014" }, ps.Values("Set-IntelNetVLANJumboPacket -ParentName 'Ethernet 1' -VLANID 10 -DisplayValue '9014 Bytes'", "CurrentValue"));
                    Assert.Equal(new[] { "4088 Bytes" }, ps.Values("Set-IntelNetVLANJumboPacket -ParentName 'Ethernet 1' -VLANID 20 -RegistryValue 4088", "DisplayValue"));
                    Assert.Equal(new[] { "9014", "4088" }, ps.Values("Get-IntelNetVLANJumboPacket -ParentName 'Ethernet 1'", "CurrentValue"));

                    // Piped settings are changed together: first reset to 1514, then both set to
                    // '4088 Bytes'.
                    Assert.Equal(new[] { "1514", "1514" }, ps.Values("Get-IntelNetVLANJumboPacket -ParentName 'Ethernet 1' | Set-IntelNetVLANJumboPacket -Reset", "CurrentValue"));
                    Assert.Equal(new[] { "4088 Bytes", "4088 Bytes" }, ps.Values("Get-IntelNetVLANJumboPacket -ParentName 'Ethernet 1' | Set-IntelNetVLANJumboPacket -DisplayValue '4088 Bytes'", "DisplayValue"));
                    Assert.Empty(ps.Errors);
                }
                finally { RemoveMine(ps); }
            }
        }

        [Fact]
        public void RemoveDeletesNamedAndPipedVlansWithTheirSettings()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                try
                {
                    ps.Run("Add-IntelNetVLAN -ParentName 'Ethernet 1' -VLANID 10,11,12");
                    ps.Run("Remove-IntelNetVLAN -ParentName " + X710 + " -VLANID 11");
                    Assert.Equal(new[] { "10", "12" }, ps.Values(Mine, "VLANNumber"));

                    ps.Run(Mine + " | Remove-IntelNetVLAN");
                    Assert.Empty(ps.Values(Mine, "VLANNumber"));
                    // With no VLANs left on 'Ethernet 1', only VLAN100's Jumbo Packet setting
                    // remains, so the settings went with their VLANs.
                    Assert.Equal(new[] { "VLAN100" }, ps.Values("Get-IntelNetVLANJumboPacket", "Name"));
                    Assert.Empty(ps.Errors);
                }
                finally { RemoveMine(ps); }
            }
        }

        [Fact]
        public void RefusedValuesLeaveVlansAndSettingsUnchanged()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                try
                {
                    // 4095 is one above the allowed maximum of 4094.
                    ps.Run("Add-IntelNetVLAN -ParentName 'Ethernet 1' -VLANID 4095");
                    Assert.Equal(new[] { "The VLAN ID '4095' is not valid; allowed: 0 to 4094." }, ps.Errors);

                    ps.Run("Add-IntelNetVLAN -ParentName 'Ethernet 1' -VLANID 10,20");
                    // Renumbering onto a sibling's ID is refused, and so is a Jumbo Packet value
                    // outside 1514, 4088 and 9014. The final reads show both VLANs with their
                    // defaults intact.
                    ps.Run("Set-IntelNetVLAN -ParentName 'Ethernet 1' -VLANID 10 -NewVLANID 20");
                    Assert.Equal(new[] { "The VLAN ID 20 is already in use on 'Intel(R) Ethernet Converged Network Adapter X710'." }, ps.Errors);
                    ps.Run("Set-IntelNetVLANJumboPacket -ParentName 'Ethernet 1' -VLANID 10 -RegistryValue 5000");
                    Assert.Equal(new[] { "The value '5000' is not valid for the setting 'Jumbo Packet'; possible values: 1514, 4088, 9014." }, ps.Errors);

                    Assert.Equal(new[] { "10", "20" }, ps.Values(Mine, "VLANNumber"));
                    Assert.Equal(new[] { "1514", "1514" }, ps.Values("Get-IntelNetVLANJumboPacket -ParentName 'Ethernet 1'", "CurrentValue"));
                }
                finally { RemoveMine(ps); }
            }
        }

        [Fact]
        public void ParentNameMatchingNothingTouchesNoVlan()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                try
                {
                    // Adds ID 100 on 'Ethernet 1' so that VLAN 100 exists on two parents. A parent
                    // name that matches nothing must leave both alone.
                    ps.Run("Add-IntelNetVLAN -ParentName 'Ethernet 1' -VLANID 100");
                    ps.Run("Set-IntelNetVLANJumboPacket -ParentName 'NoSuchParent' -DisplayValue '4088 Bytes'");
                    Assert.Equal(new[] { "The Parent object is not valid for this cmdlet." }, ps.Errors);
                    ps.Run("Remove-IntelNetVLAN -ParentName 'NoSuchParent' -VLANID 100");
                    Assert.Equal(new[] { "The Parent object is not valid for this cmdlet." }, ps.Errors);
                    Assert.Empty(ps.Values("Get-IntelNetVLANJumboPacket -ParentName 'NoSuchParent'", "CurrentValue"));

                    // Both copies of VLAN 100 survive. Their Jumbo Packet values stay 9014 on
                    // 'Ethernet 3' and 1514 on 'Ethernet 1'.
                    Assert.Equal(new[] { "100", "100" }, ps.Values("Get-IntelNetVLAN", "VLANNumber"));
                    Assert.Equal(new[] { "9014", "1514" }, ps.Values("Get-IntelNetVLANJumboPacket", "CurrentValue"));
                }
                finally { RemoveMine(ps); }
            }
        }
    }
}
