/*
 * Exercises the team cmdlets end to end through a PowerShellHost. Each test passes a lambda to
 * WithTeams, which creates the listed teams, runs the lambda and then removes every team in a
 * finally block. Assertions read either ps.Errors after a Run, or the property values that
 * ps.Values returns, and compare them with expected strings, including the adapter description
 * constants. Tests of refusals read the teams back at the end to show that the refused commands
 * changed nothing.
 */
using System;
using System.Linq;
using Xunit;

namespace IntelNetCmdlets.Tests
{
    // New/Get/Set/Remove-IntelNetTeam, Add/Remove-IntelNetTeamMember, Get/Set-IntelNetTeamSetting
    public class TeamTests
    {
        /// <summary>
        /// Adapter descriptions that the expected messages and properties contain. The assertions
        /// tie 'Ethernet 1' to X710, 'Ethernet 2' to X710B and 'Ethernet 3' to I350.
        /// </summary>
        private const string X710 = "Intel(R) Ethernet Converged Network Adapter X710";
        private const string X710B = "Intel(R) Ethernet Converged Network Adapter X710 #2";
        private const string I350 = "Intel(R) Ethernet Server Adapter I350-T2";

        // Runs the test on a machine without teams and removes the teams it made.
        private static void WithTeams(Action<PowerShellHost> test, params string[] newTeams)
        {
            // The host is disposed only after the finally block has run, so cleanup still has a
            // live session when the test or a setup assertion throws.
            using (PowerShellHost ps = new PowerShellHost())
            {
                try
                {
                    // Each string is appended to the cmdlet name as its argument list. A setup
                    // error fails the test before the lambda runs, and the finally block still
                    // removes whatever teams were made.
                    foreach (string team in newTeams)
                    {
                        ps.Run("New-IntelNetTeam " + team);
                        Assert.Empty(ps.Errors);
                    }
                    test(ps);
                }
                finally
                {
                    // Removes every team present, not only those in newTeams, so teams the lambda
                    // creates itself, such as T1 and T2, are cleaned up too.
                    ps.Run("Get-IntelNetTeam | Remove-IntelNetTeam");
                }
            }
        }

        [Fact]
        public void NewTeamFromAdapterNamesOrAdapters()
        {
            WithTeams(ps =>
            {
                // Creates T1 from two adapter names with a profile. The next line reads the
                // profile back under the keyword PerformanceProfile and expects the display value
                // 'Standard Server'.
                Assert.Equal(new[] { "T1" }, ps.Values("New-IntelNetTeam -TeamMemberNames 'Ethernet 1','Ethernet 3' -TeamMode AdapterFaultTolerance -TeamName T1 -ProfileName StandardServer", "TeamName"));
                Assert.Equal(new[] { "Standard Server" }, ps.Values("Get-IntelNetTeamSetting -TeamName T1 -RegistryKeyword PerformanceProfile", "DisplayValue"));
                // Second route: members are passed as adapter objects. The team is then found
                // again through its member.
                Assert.Equal(new[] { "AdaptiveLoadBalancing" }, ps.Values("New-IntelNetTeam -TeamMembers (Get-IntelNetAdapter -Name 'Ethernet 2') -TeamMode AdaptiveLoadBalancing -TeamName T2", "TeamMode"));
                Assert.Equal(new[] { "T2" }, ps.Values("Get-IntelNetTeam -MemberOfTheTeam (Get-IntelNetAdapter -Name 'Ethernet 2')", "TeamName"));
            });
        }

        [Fact]
        public void NewTeamRefusesUsedNameTeamedAdapterUnknownMemberAndUnsupportedProfile()
        {
            WithTeams(ps =>
            {
                // Team T exists from setup, so 't' is refused and name comparison ignores case.
                // Each assertion here expects Errors to hold only the messages of the Run just
                // before it.
                ps.Run("New-IntelNetTeam -TeamMemberNames 'Ethernet 2' -TeamMode AdapterFaultTolerance -TeamName t");
                Assert.Equal(new[] { "The team name 't' is already in use." }, ps.Errors);
                ps.Run("New-IntelNetTeam -TeamMemberNames 'Ethernet 1' -TeamMode AdapterFaultTolerance -TeamName U");
                Assert.Equal(new[] { "The adapter '" + X710 + "' is already a member of the team 'T'." }, ps.Errors);
                // One unknown name yields two errors, in order: the failed adapter lookup, then
                // the failed creation.
                ps.Run("New-IntelNetTeam -TeamMemberNames 'Ethernet 2','NoSuch' -TeamMode AdapterFaultTolerance -TeamName U");
                Assert.Equal(new[] { "No adapter matches the given name.", "The team could not be created." }, ps.Errors);
                // 'Ethernet 2' (X710B) is reported as not supporting StandardServer. The first
                // test shows that 'Ethernet 1' and 'Ethernet 3' accept it.
                ps.Run("New-IntelNetTeam -TeamMemberNames 'Ethernet 2','Ethernet 3' -TeamMode AdapterFaultTolerance -TeamName U -ProfileName StandardServer");
                Assert.Equal(new[] { "The adapter '" + X710B + "' does not support the profile 'StandardServer'." }, ps.Errors);
                // After all four refusals, only the setup team exists.
                Assert.Equal(new[] { "T" }, ps.Values("Get-IntelNetTeam", "TeamName"));
            }, "-TeamMemberNames 'Ethernet 1' -TeamMode AdapterFaultTolerance -TeamName T");
        }

        [Fact]
        public void GetTeamListsSortedTeamsByNameOrMember()
        {
            WithTeams(ps =>
            {
                // Beta is created before Alpha yet is listed second, so the output is sorted by
                // name and not by creation order.
                Assert.Equal(new[] { "Alpha", "Beta" }, ps.Values("Get-IntelNetTeam", "TeamName"));
                // -TeamName takes wildcards. The pattern that matches nothing returns no teams,
                // and the final assertion shows it raises no error.
                Assert.Equal(new[] { "Beta" }, ps.Values("Get-IntelNetTeam -TeamName 'B*'", "TeamName"));
                Assert.Equal(new[] { "Alpha" }, ps.Values("Get-IntelNetTeam -MemberOfTheTeam (Get-IntelNetAdapter -Name 'Ethernet 3')", "TeamName"));
                Assert.Empty(ps.Values("Get-IntelNetTeam -TeamName 'NoSuch*'", "TeamName"));
                Assert.Empty(ps.Errors);
            }, "-TeamMemberNames 'Ethernet 1' -TeamMode AdapterFaultTolerance -TeamName Beta",
               "-TeamMemberNames 'Ethernet 3' -TeamMode AdapterFaultTolerance -TeamName Alpha");
        }

        [Fact]
        public void SetTeamRenamesChangesModeAndPriorities()
        {
            WithTeams(ps =>
            {
                // Each Set returns the changed team, so the new value is read from its output.
                // Later steps use the new name T2.
                Assert.Equal(new[] { "T2" }, ps.Values("Set-IntelNetTeam -TeamName T -NewTeamName T2", "TeamName"));
                Assert.Equal(new[] { "AdaptiveLoadBalancing" }, ps.Values("Set-IntelNetTeam -TeamName T2 -NewTeamMode AdaptiveLoadBalancing", "TeamMode"));
                // Both priorities are set in one call. The adapters are reported by description,
                // and as empty strings once removed.
                Assert.Equal(new[] { X710 }, ps.Values("Set-IntelNetTeam -TeamName T2 -PrimaryAdapterName 'Ethernet 1' -SecondaryAdapterName 'Ethernet 3'", "PrimaryAdapter"));
                Assert.Equal(new[] { I350 }, ps.Values("Get-IntelNetTeam -TeamName T2", "SecondaryAdapter"));
                // The secondary is removed first, because the next test shows that removing the
                // primary while a secondary remains is refused.
                Assert.Equal(new[] { "" }, ps.Values("Set-IntelNetTeam -TeamName T2 -RemoveSecondary", "SecondaryAdapter"));
                Assert.Equal(new[] { "" }, ps.Values("Set-IntelNetTeam -TeamName T2 -RemovePrimary", "PrimaryAdapter"));
                Assert.Empty(ps.Errors);
            }, "-TeamMemberNames 'Ethernet 1','Ethernet 3' -TeamMode AdapterFaultTolerance -TeamName T");
        }

        [Fact]
        public void SetTeamRefusesUsedNameStrangerAndPrioritiesTheModeOrOrderForbids()
        {
            WithTeams(ps =>
            {
                // U is the second setup team, so renaming T to U collides.
                ps.Run("Set-IntelNetTeam -TeamName T -NewTeamName U");
                Assert.Equal(new[] { "The team name 'U' is already in use." }, ps.Errors);
                ps.Run("Set-IntelNetTeam -TeamName T -PrimaryAdapterName 'Ethernet 2'");
                Assert.Equal(new[] { "The adapter '" + X710B + "' is not a member of the team 'T'." }, ps.Errors);
                // With no primary set, a secondary alone is refused.
                ps.Run("Set-IntelNetTeam -TeamName T -SecondaryAdapterName 'Ethernet 3'");
                Assert.Equal(new[] { "A team can have a secondary adapter only together with a primary adapter." }, ps.Errors);

                // Setting both priorities makes the next two commands fail. The primary cannot go
                // while a secondary remains, and StaticLinkAggregation refuses a team that still
                // has priority adapters.
                ps.Run("Set-IntelNetTeam -TeamName T -PrimaryAdapterName 'Ethernet 1' -SecondaryAdapterName 'Ethernet 3'");
                ps.Run("Set-IntelNetTeam -TeamName T -RemovePrimary");
                Assert.Equal(new[] { "A team can have a secondary adapter only together with a primary adapter." }, ps.Errors);
                ps.Run("Set-IntelNetTeam -TeamName T -NewTeamMode StaticLinkAggregation");
                Assert.Equal(new[] { "The mode StaticLinkAggregation uses no primary or secondary adapter; remove them from the team first." }, ps.Errors);
                // Formats name, mode and primary adapter into one string per team, to show that
                // the failed Set calls left all three as they were.
                Assert.Equal(new[] { "T|AdapterFaultTolerance|" + X710 }, ps.Run("Get-IntelNetTeam -TeamName T | ForEach-Object { $_.TeamName + '|' + $_.TeamMode + '|' + $_.PrimaryAdapter }")
                    .Select(r => r.ToString()).ToArray());
            }, "-TeamMemberNames 'Ethernet 1','Ethernet 3' -TeamMode AdapterFaultTolerance -TeamName T",
               "-TeamMemberNames 'Ethernet 2' -TeamMode AdapterFaultTolerance -TeamName U");
        }

        [Fact]
        public void AddAndRemoveTeamMemberChangeTheMembers()
        {
            WithTeams(ps =>
            {
                // Keeps each adapter for which Get-IntelNetTeam -MemberOfTheTeam returns
                // something. The expected order is adapter order, with X710 before I350.
                string members = "Get-IntelNetAdapter | Where-Object { Get-IntelNetTeam -MemberOfTheTeam $_ }";
                Assert.Equal(new[] { "T" }, ps.Values("Add-IntelNetTeamMember -TeamName T -Name 'Ethernet 3'", "TeamName"));
                Assert.Equal(new[] { X710, I350 }, ps.Values(members, "Name"));
                // Removal names only the adapter, not the team, and returns the team the adapter
                // left.
                Assert.Equal(new[] { "T" }, ps.Values("Remove-IntelNetTeamMember -Name 'Ethernet 3'", "TeamName"));
                Assert.Equal(new[] { X710 }, ps.Values(members, "Name"));
            }, "-TeamMemberNames 'Ethernet 1' -TeamMode AdapterFaultTolerance -TeamName T");
        }

        [Fact]
        public void TeamMembersCannotJoinTwiceLeaveWithoutTeamOrLeaveTheTeamEmpty()
        {
            WithTeams(ps =>
            {
                // Adding an existing member is refused with the same message that New-IntelNetTeam
                // gives.
                ps.Run("Add-IntelNetTeamMember -TeamName T -Name 'Ethernet 1'");
                Assert.Equal(new[] { "The adapter '" + X710 + "' is already a member of the team 'T'." }, ps.Errors);
                // 'Ethernet 2' is in no team, and 'Ethernet 1' is T's only member. Both removals
                // give the same generic error, and T keeps 'Ethernet 1'.
                ps.Run("Remove-IntelNetTeamMember -Name 'Ethernet 2'");
                Assert.Equal(new[] { "The adapter could not be removed from its team." }, ps.Errors);
                ps.Run("Remove-IntelNetTeamMember -Name 'Ethernet 1'");
                Assert.Equal(new[] { "The adapter could not be removed from its team." }, ps.Errors);
                Assert.Equal(new[] { "T" }, ps.Values("Get-IntelNetTeam -MemberOfTheTeam (Get-IntelNetAdapter -Name 'Ethernet 1')", "TeamName"));
            }, "-TeamMemberNames 'Ethernet 1' -TeamMode AdapterFaultTolerance -TeamName T");
        }

        [Fact]
        public void GetAndSetTeamSettings()
        {
            WithTeams(ps =>
            {
                // The visible settings come back in this order. Three kinds of value follow: a
                // display value, a registry number echoed as CurrentValue, and a multi-value
                // setting whose CurrentValues are joined with spaces.
                Assert.Equal(new[] { "PerformanceProfile", "Probes", "ActivationDelay", "ProbeTargets" }, ps.Values("Get-IntelNetTeamSetting -TeamName T", "RegistryKeyword"));
                Assert.Equal(new[] { "Disabled" }, ps.Values("Set-IntelNetTeamSetting -TeamName T -DisplayName 'Probes' -DisplayValue Disabled", "DisplayValue"));
                Assert.Equal(new[] { "20" }, ps.Values("Set-IntelNetTeamSetting -TeamName T -RegistryKeyword ActivationDelay -RegistryValue 20", "CurrentValue"));
                Assert.Equal(new[] { "10.0.0.1 10.0.0.2" }, ps.Values("Set-IntelNetTeamSetting -TeamName T -RegistryKeyword ProbeTargets -RegistryValue @('10.0.0.1','10.0.0.2')", "CurrentValues"));
                // Pipes each team's Probes setting into Set without -TeamName, so the setting
                // object carries its team. Out-Null drops that output, and the second statement
                // shows that both T and U changed.
                Assert.Equal(new[] { "T|Disabled", "U|Disabled" }, ps.Run("Get-IntelNetTeam | Get-IntelNetTeamSetting -RegistryKeyword Probes | Set-IntelNetTeamSetting -DisplayValue Disabled | Out-Null; " +
                    "Get-IntelNetTeam | Get-IntelNetTeamSetting -DisplayName Probes | ForEach-Object { $_.TeamName + '|' + $_.DisplayValue }").Select(r => r.ToString()).ToArray());
                // Skips PerformanceProfile and resets the other three settings. The expected
                // display values are their defaults: Probes Enabled, ActivationDelay 0 and
                // ProbeTargets empty.
                Assert.Equal(new[] { "Enabled", "0", "" }, ps.Values("Get-IntelNetTeamSetting -TeamName T | Select-Object -Skip 1 | Set-IntelNetTeamSetting -Reset", "DisplayValue"));
                Assert.Empty(ps.Errors);
            }, "-TeamMemberNames 'Ethernet 1' -TeamMode AdapterFaultTolerance -TeamName T",
               "-TeamMemberNames 'Ethernet 2' -TeamMode AdapterFaultTolerance -TeamName U");
        }

        [Fact]
        public void SetTeamSettingRefusesBadValuesAndOtherSettings()
        {
            WithTeams(ps =>
            {
                // 500 is outside 0 to 100. The CurrentValue check below shows that ActivationDelay
                // kept 0.
                ps.Run("Set-IntelNetTeamSetting -TeamName T -RegistryKeyword ActivationDelay -RegistryValue 500");
                Assert.Equal(new[] { "The value '500' is not valid for the setting 'Activation Delay'; allowed: 0 to 100 in steps of 1." }, ps.Errors);
                // An adapter setting piped into the team cmdlet is refused, with an error naming
                // the keyword and the adapter.
                ps.Run("Get-IntelNetAdapterSetting -Name 'Ethernet 1' -RegistryKeyword '*RSS' | Set-IntelNetTeamSetting -DisplayValue Disabled");
                Assert.Equal(new[] { "Could not set the setting *RSS on " + X710 + "." }, ps.Errors);
                Assert.Equal(new[] { "0" }, ps.Values("Get-IntelNetTeamSetting -TeamName T -RegistryKeyword ActivationDelay", "CurrentValue"));
                Assert.Empty(ps.Values("Get-IntelNetTeamSetting -TeamName T -RegistryKeyword ProbeRetryCount", "CurrentValue"));   // ExposeLevel 3 is hidden
            }, "-TeamMemberNames 'Ethernet 1' -TeamMode AdapterFaultTolerance -TeamName T");
        }

        [Fact]
        public void RemoveTeamByNameOrPipedTeam()
        {
            WithTeams(ps =>
            {
                // Removes T by name and U as a piped object in one script. Afterwards, 'Ethernet
                // 1' belongs to no team.
                ps.Run("Remove-IntelNetTeam -TeamName T; Get-IntelNetTeam -TeamName U | Remove-IntelNetTeam");
                Assert.Empty(ps.Errors);
                Assert.Empty(ps.Values("Get-IntelNetTeam", "TeamName"));
                Assert.Empty(ps.Values("Get-IntelNetTeam -MemberOfTheTeam (Get-IntelNetAdapter -Name 'Ethernet 1')", "TeamName"));
                // Removing a team that no longer exists reports an invalid Team object.
                ps.Run("Remove-IntelNetTeam -TeamName T");
                Assert.Equal(new[] { "The Team object is not valid for this cmdlet." }, ps.Errors);
            }, "-TeamMemberNames 'Ethernet 1' -TeamMode AdapterFaultTolerance -TeamName T",
               "-TeamMemberNames 'Ethernet 2' -TeamMode AdapterFaultTolerance -TeamName U");
        }
    }
}
