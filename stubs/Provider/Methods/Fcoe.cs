// Part of the stand-in for the Intel WMI provider: FCoE. Virtual ports of an FCoE HBA (IANet_FCoEHBA
// CreateVirtualPort / DeleteVirtualPort); the FCoE settings' ValidateAndSetSetting, SetDefault and Put are those
// of every setting, in Settings.cs.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Management.Infrastructure;

namespace HostStubs.Provider.Methods
{
    internal static class Fcoe
    {
        public const string PortClass = "IANet_FCoEPort";
        public const string Generate = "Generate";           // the value the client sends to have a name made up
        public const uint InvalidName = 0x34000020;          // this stand-in's code for "not a world wide name"
        public const uint PortExists = 0x34000021;           // this stand-in's code for "the adapter already has this port"
        public const uint NoSuchPort = 0x34000022;           // this stand-in's code for "no such virtual port"

        private static readonly Regex WorldWideName = new Regex("^([0-9A-Fa-f]{2}:){7}[0-9A-Fa-f]{2}$");

        /// <summary>The FCoE ports of the HBA's adapter (same DeviceID).</summary>
        private static StoredInstance[] Ports(MethodCall call)
            => call.Repo.InstancesOf(call.Namespace, PortClass)
                   .Where(p => p.Text("DeviceID").Equals(call.Target.Text("DeviceID"), StringComparison.OrdinalIgnoreCase)).ToArray();

        private static StoredInstance Port(StoredInstance[] ports, string wwpn)
            => ports.FirstOrDefault(p => p.Text("WorldWidePortName").Equals(wwpn, StringComparison.OrdinalIgnoreCase));

        /// <summary>A new virtual port, logged into the fabric of the adapter's first physical port. A generated name
        /// is the HBA's node name with its last byte counted up to the first value no port of the adapter uses.</summary>
        [WmiMethod("IANet_FCoEHBA", "CreateVirtualPort")]
        private static void CreateVirtualPort(MethodCall call)
        {
            StoredInstance[] ports = Ports(call);
            string wwpn = call.InText("WorldWidePortName") ?? "";
            if (wwpn.Equals(Generate, StringComparison.OrdinalIgnoreCase))
            {
                string node = call.Target.Text("WorldWideNodeName");
                wwpn = Enumerable.Range(1, 255).Select(n => node.Substring(0, node.Length - 2) + n.ToString("X2"))
                                 .First(w => Port(ports, w) == null);
            }
            if (!WorldWideName.IsMatch(wwpn))
            {
                call.Message(MethodCall.Stop, InvalidName, $"'{wwpn}' is not a world wide port name (eight hex bytes separated by colons).");
                return;
            }
            if (Port(ports, wwpn) != null)
            {
                call.Message(MethodCall.Stop, PortExists, $"The adapter already has the FCoE port {wwpn}.");
                return;
            }
            StoredInstance physical = ports.FirstOrDefault(p => p.Text("PortType") == "Physical");
            var port = new StoredInstance { Class = call.Repo.GetClass(call.Namespace, PortClass) };
            port["DeviceID"] = call.Target["DeviceID"];
            port["WorldWidePortName"] = wwpn.ToUpperInvariant();
            port["WorldWideNodeName"] = call.Target["WorldWideNodeName"];
            port["FabricName"] = physical?["FabricName"];
            port["PortType"] = "Virtual";
            call.Repo.Add(port);
            call.Out("PortPath", call.Repo.ToClient(port), CimType.Reference);
        }

        [WmiMethod("IANet_FCoEHBA", "DeleteVirtualPort")]
        private static void DeleteVirtualPort(MethodCall call)
        {
            string wwpn = call.InText("WorldWidePortName") ?? "";
            StoredInstance port = Port(Ports(call), wwpn);
            if (port == null || port.Text("PortType") != "Virtual")
                call.Message(MethodCall.Stop, NoSuchPort, $"The adapter has no FCoE virtual port {wwpn}.");
            else
                call.Repo.Remove(port);
        }
    }
}
