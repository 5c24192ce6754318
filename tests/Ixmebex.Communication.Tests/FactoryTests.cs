using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Ixmebex.Communication;
using Ixmebex.Time;
using Ixmebex.UID;
using ns;
using Xunit;

namespace Ixmebex.Communication.Tests
{
    /// <summary>
    /// Lodestar pass-through; port and controller management; persistence
    /// </summary>
    public class FactoryTests
    {
        /// <summary>
        /// Offers the same fixed names for any port type and builds a new loopback UDPPort for any
        /// name, so any reuse of one device comes from the factory.
        /// </summary>
        private class NamedPortsController : ICommunicationsController
        {
            private readonly List<string> m_Ports;
            public NamedPortsController(params string[] ports) { m_Ports = ports.ToList(); }
            public List<string> GetAvailablePorts() { return m_Ports; }
            public List<string> GetAvailablePorts(string sPortType) { return m_Ports; }
            public ICommunicationDevice GetPort(string sPort, ITimeProvider itp, bool bHighPriority)
            {
                return new UDPPort(UDPTransferMode.Unicast, "127.0.0.1", 0, UDPTransferMode.Unicast, "0.0.0.0", 0, itp);
            }
        }

        /// <summary>
        /// Pass-through devices are listed only once a Lodestar controller exists, under their
        /// address, and only when the bool argument is true.
        /// </summary>
        [Fact]
        public void LodestarPassThroughDevicesAreListedHandedOutRemovedAndCleared()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            CommunicationFactory factory = new CommunicationFactory(new TestTimeProvider());
            LodestarPort lodestar = new LodestarPort(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, new TestTimeProvider());
            Assert.Equal(ConnectionStatus.Connected, lodestar.Connected);
            factory.AddLodestarpassThroughCommunications(lodestar);
            factory.RemoveLodestarPassthroughCommunications(lodestar);
            factory.ClearLodestarPassthroughCommunications();
            factory.AddController(ControllerType.LodestarController, new DeviceUID());
            Assert.Empty(factory.GetAvailablePorts("Lodestar", true));

            factory.AddLodestarpassThroughCommunications(lodestar);
            Assert.Equal(new[] { "127.0.0.1" }, factory.GetAvailablePorts("Lodestar", true));
            Assert.Empty(factory.GetAvailablePorts("Lodestar", false));
            Assert.Same(lodestar, factory.GetDeviceAddRef("127.0.0.1"));
            // Releasing the only reference taken gives true.
            Assert.True(factory.ReleaseDeviceDontClose("127.0.0.1"));

            UDPPort other = new UDPPort(UDPTransferMode.Unicast, "127.0.0.1", 0, UDPTransferMode.Unicast, "0.0.0.0", 0, new TestTimeProvider());
            factory.AddLodestarpassThroughCommunications(other);
            // Adding the same device twice lists it once.
            factory.AddLodestarpassThroughCommunications(other);
            Assert.Equal(new[] { "127.0.0.1", other.GetName() }, factory.GetAvailablePorts("Lodestar", true).OrderBy(p => p.Length));
            factory.RemoveLodestarPassthroughCommunications(other);

            // Removing takes the device out of the list and out of lookups but leaves its
            // connection open.
            factory.RemoveLodestarPassthroughCommunications(lodestar);
            Assert.Empty(factory.GetAvailablePorts("Lodestar", true));
            Assert.Null(factory.GetDeviceAddRef("127.0.0.1"));
            Assert.Equal(ConnectionStatus.Connected, lodestar.Connected);

            factory.AddLodestarpassThroughCommunications(lodestar);
            // Clearing, unlike removing, also closes the devices, so the port goes to
            // NotConnected.
            factory.ClearLodestarPassthroughCommunications();
            Assert.Empty(factory.GetAvailablePorts("Lodestar", true));
            Assert.Equal(ConnectionStatus.NotConnected, lodestar.Connected);
            listener.Stop();
        }

        /// <summary>
        /// Ports from every controller are merged and sorted with CommsPortSorter; with false, the
        /// named controller's COM ports and the machine's serial ports are left out.
        /// </summary>
        [Fact]
        public void PortListsAreFilteredAndSortedAndReferenceCountsOpenAndCloseDevices()
        {
            using (NshSession nsh = new NshSession())
            {
                CommunicationFactory factory = nsh.Factory;
                DeviceUID serialUID = new DeviceUID();
                factory.AddController(ControllerType.SerialController, serialUID);
                factory.AddController(ControllerType.NetController, new DeviceUID());
                factory.AddController(new NamedPortsController("COM10", "COM2", "HPT3000 (iWAND)"), new DeviceUID());
                // A second controller under a UID already in use is refused.
                Assert.False(factory.AddController(ControllerType.NetController, serialUID));
                string[] nshPorts = { "NSH\\1A", "NSH\\1B", "NSH\\2A", "NSH\\3A" };

                List<string> expected = nshPorts.Concat(new[] { "HPT3000 (iWAND)" }).OrderBy(p => p, new CommsPortSorter()).ToList();
                Assert.Equal(expected, factory.GetAvailablePorts(false));
                // SerialPort.GetPortNames adds whatever serial ports this machine has, so the
                // expected list is built, not fixed.
                expected = expected.Concat(new[] { "COM10", "COM2" }).Concat(SerialPort.GetPortNames()).OrderBy(p => p, new CommsPortSorter()).ToList();
                Assert.Equal(expected, factory.GetAvailablePorts(true));
                Assert.Equal(new[] { "NSH\\3A" }, factory.GetAvailablePorts("Trigger", false));
                Assert.Equal(new[] { "NSH\\3A", "HPT3000 (iWAND)", "COM2", "COM10" }, factory.GetAvailablePorts("Trigger", true));
                ICommunicationDevice wand = factory.GetDeviceAddRef("HPT3000 (iWAND)");
                // Two AddRef calls and one GetDevice leave the count at 2, so GetDevice adds no
                // reference to a device that is already open.
                Assert.Same(wand, factory.GetDeviceAddRef("HPT3000 (iWAND)"));
                Assert.Same(wand, factory.GetDevice("HPT3000 (iWAND)"));
                Assert.Equal(2, wand.ReferenceCount);
                Assert.False(factory.ReleaseDeviceDontClose("HPT3000 (iWAND)"));
                Assert.True(factory.ReleaseDevice("HPT3000 (iWAND)"));

                Assert.Equal(new[] { "Ethernet Resource Provider", "NSH 127.0.0.1", "Serial Resource Provider" },
                             factory.GetAvailableControllers().Where(c => !c.Contains("NamedPorts")).OrderBy(c => c));
                Assert.Equal(4, factory.GetControllers().Count);
                Assert.Same(nsh.Controller, factory.GetFirstNavigationController());
                Assert.Equal(new[] { nsh.Controller }, factory.GetAllNavigationControllers());
                Assert.Equal(new[] { nsh.UID }, factory.GetNavControllerDeviceUIDs());

                // For a port not yet open, GetDevice opens it with a reference count of 1.
                ICommunicationDevice port = factory.GetDevice("NSH\\2A");
                Assert.Same(port, factory.GetDevice("NSH\\2A"));
                Assert.Equal(1, port.ReferenceCount);
                Assert.Equal(new[] { port }, factory.GetCommunicationDevices());
                // ReleaseDeviceDontClose drops the device from the factory's list but leaves it
                // connected, so the test closes it itself.
                Assert.True(factory.ReleaseDeviceDontClose("NSH\\2A"));
                Assert.Empty(factory.GetCommunicationDevices());
                Assert.Equal(ConnectionStatus.Connected, port.Connected);
                Assert.True(port.Close());

                Assert.Null(factory.GetDeviceAddRef(""));
                // Releasing a port the factory no longer holds gives false.
                Assert.False(factory.ReleaseDevice("NSH\\2A"));
                // Removing the serial controller is refused, while the NSH controller, found by
                // its UID, is removed.
                Assert.False(factory.RemoveController(serialUID));
                Assert.True(factory.RemoveController(nsh.UID));
                Assert.Null(factory.GetFirstNavigationController());
                // The counts taken now must be unchanged 8 seconds later: a new management
                // connection or time offset would show the removed controller still working.
                int nConnections = nsh.Device.ManagementConnections, nOffsets = nsh.TimeProvider.Offsets.Count;
                Thread.Sleep(8000);
                Assert.Equal(nConnections, nsh.Device.ManagementConnections);
                Assert.Equal(nOffsets, nsh.TimeProvider.Offsets.Count);
            }
        }

        /// <summary>
        /// Writes the factory's settings under a new Config root and returns the first element Save
        /// added.
        /// </summary>
        private static XmlElement Save(CommunicationFactory factory)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("Config");
            doc.AppendChild(root);
            Assert.True(factory.Save(doc, root));
            return (XmlElement)root.FirstChild;
        }

        [Fact]
        public void NshsRoundTripThroughXmlAndLoadReconnectsAndUpdateRenamesOrAdds()
        {
            using (NshSession nsh = new NshSession())
            {
                nsh.Controller.SetName("Hub A");
                XmlElement saved = Save(nsh.Factory);
                Assert.Equal("NSHs", saved.Name);
                // One Port element is saved for each of the four NSH ports.
                Assert.Equal(4, saved.GetElementsByTagName("Port").Count);

                TestTimeProvider timeProvider = new TestTimeProvider();
                CommunicationFactory loaded = new CommunicationFactory(timeProvider);
                Collector connected = new Collector();
                // Subscribing before Load lets the test catch the connected event raised by
                // loading.
                loaded.SubscribeTo_NavControllerConnected(connected.Handler, 0);
                Assert.True(loaded.Load(saved));
                INavigationController ctrl = loaded.GetFirstNavigationController();
                Assert.Equal(nsh.UID, ctrl.UID);
                // The UID is equal in value but a new object, read back from the XML.
                Assert.NotSame(nsh.UID, ctrl.UID);
                Assert.Equal("Hub A", ctrl.Name);
                // Load registers the controller's UID with the factory's time provider.
                Assert.True(timeProvider.Registered.ContainsKey(nsh.UID.Value));
                Assert.Equal(new[] { "NSH\\1A", "NSH\\1B", "NSH\\2A", "NSH\\3A" }, ctrl.GetAvailablePorts().OrderBy(p => p));
                Assert.True(ctrl.IsConnected());
                // The device now has two management connections: the session's own and the loaded
                // controller's.
                Assert.Equal(2, nsh.Device.ManagementConnections);
                Assert.Equal(nsh.BasePort, ctrl.GetMgmtPort());
                Assert.Equal("127.0.0.1", ctrl.GetIPAddress());
                TestSetup.WaitFor(() => connected.Calls.Count > 0, 5000, "the connected event");
                // The pause gives a second connected event time to arrive, so Assert.Single would
                // catch it.
                Thread.Sleep(200);
                Assert.Single(connected.Calls);

                ((XmlElement)saved.FirstChild).SetAttribute("Name", "Hub B");
                // A copy of the saved controller with a new UID and name stands for a second hub.
                XmlElement other = (XmlElement)saved.FirstChild.CloneNode(true);
                ((XmlElement)other.GetElementsByTagName("UID")[0]).SetAttribute("Value", new NavControllerDeviceUID().Value.ToString());
                other.SetAttribute("Name", "Hub C");
                saved.AppendChild(other);
                // Update renames the controller whose UID matches, keeping the same object, and
                // adds a controller for the new UID.
                loaded.Update(saved);
                Assert.Equal(new[] { "Hub B", "Hub C" }, loaded.GetAllNavigationControllers().Select(c => c.Name).OrderBy(n => n));
                Assert.Same(ctrl, loaded.GetCommunicatonsController(nsh.UID));

                Assert.False(loaded.ContainsTemplateData());
                loaded.SetAsTemplate(true);
                Assert.True(loaded.ContainsTemplateData());
                XmlDocument doc = new XmlDocument();
                XmlElement template = doc.CreateElement("Template");
                Assert.True(loaded.GetTemplateData(doc, template));
                Assert.Equal(2, template.FirstChild.ChildNodes.Count);

                INavigationController added;
                // Adding from XML whose UID is already loaded is refused.
                Assert.False(loaded.AddController((XmlElement)saved.FirstChild, out added));
                // The loaded controllers are shut down before the session is disposed.
                foreach (INavigationController controller in loaded.GetAllNavigationControllers().Concat(new[] { added }))
                {
                    controller.UnInitialise();
                    controller.Disconnect();
                }
            }
        }
    }
}
