/*
 * Runs the adapter and adapter-setting cmdlets in a fresh PowerShellHost for each test. Each test
 * checks the values written out and the exact error text. Errors holds only the messages of the
 * latest Run or Values call, so each check on it covers the call just before it. After each Set, a
 * separate Get checks the stored value. The machine lives for the whole process, so the Jumbo
 * Packet and RSS changes are reset before their tests end.
 */
using Xunit;

namespace IntelNetCmdlets.Tests
{
    // Get-IntelNetAdapter, Get/Set-IntelNetAdapterSetting, Get-IntelNetAdapterProfileSettings
    public class AdapterTests
    {
        /// <summary>
        /// Carries its own single quotes so it can be appended to a script. Having no wildcard, it
        /// names only the first X710, not the X710 #2 that the '*X710*' patterns also match.
        /// </summary>
        private const string X710 = "'Intel(R) Ethernet Converged Network Adapter X710'";

        [Fact]
        public void GetAdapterListsPresentAdaptersAndFiltersByName()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                string[] all = ps.Values("Get-IntelNetAdapter", "Name");
                Assert.Equal(4, all.Length);
                Assert.DoesNotContain("Intel(R) Ethernet Server Adapter I350-T2 #2", all);   // AdapterStatus bit 4: not present

                // Only one name comes back although '*I350*' would also fit the absent I350-T2 #2.
                Assert.Equal(new[] { "Intel(R) Ethernet Server Adapter I350-T2" }, ps.Values("Get-IntelNetAdapter -Name '*I350*'", "Name"));
                // -Name also accepts the connection name, which the adapter reports as
                // OriginalDisplayName.
                Assert.Equal(new[] { "Ethernet 2" }, ps.Values("Get-IntelNetAdapter -Name 'Ethernet 2'", "OriginalDisplayName"));
                // A pattern that fits nothing writes nothing and, as the next line checks, raises
                // no error.
                Assert.Empty(ps.Values("Get-IntelNetAdapter -Name 'NoSuchAdapter*'", "Name"));
                Assert.Empty(ps.Errors);
            }
        }

        [Fact]
        public void GetAdapterSettingSelectsVisibleSettings()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                string[] piped = ps.Values("Get-IntelNetAdapter -Name " + X710 + " | Get-IntelNetAdapterSetting", "RegistryKeyword");
                Assert.Contains("*JumboPacket", piped);
                Assert.DoesNotContain("LowPowerState", piped);             // ExposeLevel 3 is hidden
                // Piping the adapter and naming it must give the same keywords in the same order,
                // since Assert.Equal compares arrays element by element.
                Assert.Equal(piped, ps.Values("Get-IntelNetAdapterSetting -Name " + X710, "RegistryKeyword"));

                Assert.Equal(new[] { "Jumbo Packet" }, ps.Values("Get-IntelNetAdapterSetting -Name " + X710 + " -RegistryKeyword '*JumboPacket'", "DisplayName"));
                Assert.Equal(new[] { "*RSS" }, ps.Values("Get-IntelNetAdapterSetting -Name " + X710 + " -DisplayName 'Receive Side Scaling'", "RegistryKeyword"));
                // A hidden setting stays out even when its exact keyword is given.
                Assert.Empty(ps.Values("Get-IntelNetAdapterSetting -Name " + X710 + " -RegistryKeyword 'LowPowerState'", "Name"));

                ps.Run("Get-IntelNetAdapterSetting -Name " + X710 + " -DisplayName 'Jumbo Packet' -RegistryKeyword '*RSS'");
                Assert.Equal(new[] { "The parameters given cannot be used together, or a required parameter is missing." }, ps.Errors);
            }
        }

        [Fact]
        public void SetAdapterSettingWritesTheNewValueAndResets()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                string jumbo = "Get-IntelNetAdapterSetting -Name " + X710 + " -RegistryKeyword '*JumboPacket'";

                // Setting by display text stores the matching registry value: '9014 Bytes' becomes
                // CurrentValue 9014.
                Assert.Equal(new[] { "9014" }, ps.Values("Set-IntelNetAdapterSetting -Name " + X710 + " -DisplayName 'Jumbo Packet' -DisplayValue '9014 Bytes'", "CurrentValue"));
                Assert.Equal(new[] { "9014 Bytes" }, ps.Values(jumbo, "DisplayValue"));

                Assert.Equal(new[] { "4088 Bytes" }, ps.Values("Set-IntelNetAdapterSetting -Name " + X710 + " -RegistryKeyword '*JumboPacket' -RegistryValue 4088", "DisplayValue"));
                Assert.Equal(new[] { "4088" }, ps.Values(jumbo, "CurrentValue"));

                // -Reset returns the piped setting to 1514, whose display text is 'Disabled', and
                // leaves it at its default for later tests.
                Assert.Equal(new[] { "1514" }, ps.Values(jumbo + " | Set-IntelNetAdapterSetting -Reset", "CurrentValue"));
                Assert.Equal(new[] { "Disabled" }, ps.Values(jumbo, "DisplayValue"));
            }
        }

        [Fact]
        public void SetAdapterSettingTakesMultiStringAndPipedSettings()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                // CurrentValues is an array, and the string interpolation in Values joins its
                // elements with spaces, giving '5 6 7'.
                Assert.Equal(new[] { "5 6 7" }, ps.Values("Set-IntelNetAdapterSetting -Name " + X710 + " -RegistryKeyword 'PriorityVlanList' -RegistryValue @('5','6','7')", "CurrentValues"));
                Assert.Equal(new[] { "5 6 7" }, ps.Values("Get-IntelNetAdapterSetting -Name " + X710 + " -RegistryKeyword 'PriorityVlanList'", "DisplayValue"));

                // '*X710*' fits both X710 adapters, so two settings flow through the pipe and each
                // is set.
                string[] displayValues = ps.Values("Get-IntelNetAdapterSetting -Name '*X710*' -RegistryKeyword '*RSS' | Set-IntelNetAdapterSetting -DisplayValue 'Disabled'", "DisplayValue");
                Assert.Equal(new[] { "Disabled", "Disabled" }, displayValues);
                Assert.Equal(new[] { "0", "0" }, ps.Values("Get-IntelNetAdapterSetting -Name '*X710*' -RegistryKeyword '*RSS'", "CurrentValue"));
                ps.Run("Get-IntelNetAdapterSetting -Name '*X710*' -RegistryKeyword '*RSS' | Set-IntelNetAdapterSetting -Reset");
            }
        }

        [Fact]
        public void SetAdapterSettingReportsRefusedValuesAndResetsWithoutDefault()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                // The refusal arrives as one error, and the Get after it shows the stored value
                // unchanged at 1514.
                ps.Run("Set-IntelNetAdapterSetting -Name " + X710 + " -RegistryKeyword '*JumboPacket' -RegistryValue 77");
                Assert.Single(ps.Errors);
                Assert.Contains("'77' is not valid", ps.Errors[0]);            // the provider's stop message
                Assert.Equal(new[] { "1514" }, ps.Values("Get-IntelNetAdapterSetting -Name " + X710 + " -RegistryKeyword '*JumboPacket'", "CurrentValue"));

                ps.Run("Set-IntelNetAdapterSetting -Name " + X710 + " -RegistryKeyword 'NetworkAddress' -Reset");
                Assert.Equal(new[] { "This setting has no default value and cannot be reset." }, ps.Errors);

                ps.Run("Set-IntelNetAdapterSetting -Name " + X710 + " -RegistryKeyword '*RSS' -DisplayValue 'Disabled' -Reset");
                Assert.Equal(new[] { "The parameters given cannot be used together, or a required parameter is missing." }, ps.Errors);
            }
        }

        [Fact]
        public void GetProfileSettingsReturnsProfileSettingsOrProfileNotSupported()
        {
            using (PowerShellHost ps = new PowerShellHost())
            {
                // Both X710 adapters are asked for. The first writes its StandardServer settings,
                // and the second, lacking the profile, adds one error without stopping that
                // output.
                string[] keywords = ps.Values("Get-IntelNetAdapterProfileSettings -Name '*X710*' -ProfileName StandardServer", "RegistryKeyword");
                Assert.Equal(new[] { "*JumboPacket", "*RSS" }, keywords);
                Assert.Equal(new[] { "The profile is not supported on adapter Intel(R) Ethernet Converged Network Adapter X710 #2." }, ps.Errors);
            }
        }
    }
}
