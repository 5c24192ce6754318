/*
 * Keeps one registry of communications controllers, keyed by device UID, and one cache of open
 * communication devices, keyed by port name with the iWAND descriptor stripped. Devices are handed
 * out by port name under a reference count. GetDeviceAddRef finds the owning controller through
 * GetControllerFromPort, asks it for the port and caches the result; ReleaseDevice and
 * ReleaseDeviceDontClose count down and drop the entry at zero, so every AddRef needs one matching
 * release. Navigation controllers are created from a type or from XML, saved and reloaded through
 * Save, Load and Update, and wired to the piping handlers so their alarms, events, property
 * changes and connection notices are re-fired on this factory's own delegates. Lodestar
 * pass-through calls reach the controller stored under the UID recorded when a Lodestar controller
 * was added.
 */
using Ixmebex.NSH;
using Ixmebex.Time;
using Ixmebex.UID;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Ixmebex.Helpers;
using Ixmebex.Generic.DataTypes.Primitives;

namespace Ixmebex.Communication
{
    /// <summary>
    /// A class to manage the creation and storage of commsdevices
    /// </summary>
    [Serializable]
    public class CommunicationFactory
    {
        #region Private

        /// <summary>
        /// One comparer shared by every instance. Both GetAvailablePorts overloads sort their
        /// result with it as the last step, so it alone decides the order callers see.
        /// </summary>
        private static ns.CommsPortSorter s_CommsSorter = new ns.CommsPortSorter();
        
        /// <summary>
        /// Identifies this factory as the source of the alarms it raises itself, such as the
        /// ambiguous network configuration alarm.
        /// </summary>
        private UID.DeviceUID m_CommsFactoryDeviceUID;

        /// <summary>
        /// Open devices keyed by port name after WithoutWandDescriptor, so a name with and without
        /// the iWAND descriptor maps to the same entry. GetDeviceAddRef adds entries, and the
        /// release methods remove them when the reference count reaches zero.
        /// </summary>
        private Dictionary<string, ICommunicationDevice> m_CommunicationDevices = new Dictionary<string, ICommunicationDevice>();
        /// <summary>
        /// Every controller the factory knows, keyed by its UID. The key type also classifies the
        /// entry: Save, Load, GetAllNavigationControllers and the template methods select
        /// navigation controllers by a NavControllerDeviceUID key rather than by the value's type.
        /// </summary>
        private Dictionary<DeviceUID, ICommunicationsController> m_CommunicationControllers = new Dictionary<DeviceUID, ICommunicationsController>();
        /// <summary>
        /// Set only when AddController is called with ControllerType.LodestarController; a later
        /// Lodestar controller overwrites it. The pass-through methods look up the controller
        /// stored under whichever UID is held here.
        /// </summary>
        private DeviceUID m_LodestarCommsUID;
        /// <summary>
        /// Passed on to every navigation controller created here and to every port a controller
        /// opens through GetPort.
        /// </summary>
        private ITimeProvider m_TimeProvider;

        /// <summary>
        /// Re-fires property-change notices from all navigation controllers;
        /// NavControllerPropertyUpdateHandler feeds it, and outside code joins it through
        /// SubscribeTo_NavControllerPropertyChanged.
        /// </summary>
        private SuperDelegate m_NavControllerPropertyChangedDelegate = new SuperDelegate("m_NavControllerPropertyChangedDelegate");
        /// <summary>
        /// Re-fires connection notices from navigation controllers. These reach
        /// NavControllerConnectedHandler through the delegate passed to each hub's constructor and,
        /// after Load or Update, through an explicit subscription as well.
        /// </summary>
        private SuperDelegate m_NavControllerConnectedDelegate = new SuperDelegate("m_NavControllerConnectedDelegate");

        #endregion Private

        #region Public

        /// <summary>
        /// Public, so owners can fire or subscribe directly. NavControllerEventUpdateHandler
        /// forwards every navigation controller event into it, and SubscribeTo_DeviceEvents returns
        /// false only if this field has been set to null.
        /// </summary>
        public SuperDelegate m_DeviceEventDelegate = new SuperDelegate("m_DeviceEventDelegate");
        /// <summary>
        /// Carries two kinds of alarm: those piped up from navigation controllers, with the
        /// controller as sender, and the factory's own network alarm, with the factory as sender.
        /// </summary>
        public SuperDelegate m_DeviceAlarmDelegate = new SuperDelegate("m_DeviceAlarmDelegate");

        #endregion Public

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="itp">TimeProvider to use for time determination</param>
        public CommunicationFactory(ITimeProvider itp)
        {
            m_TimeProvider = itp;
            // A fresh UID per instance, so two factories raise their network alarm under different
            // identities.
            m_CommsFactoryDeviceUID = new DeviceUID();
        }

        /// <summary>
        /// Fires on every call. It raises the alarm with the helper's message when the network
        /// setup is found ambiguous, and clears it with an empty message list otherwise, so
        /// subscribers get a definite state each time rather than only on a change.
        /// </summary>
        public void CheckForAmbiguousNetworkConfiguration()
        {
            string sMessage = string.Empty;
            // sMessage goes into the alarm only when the check returns true; on the clear path it
            // is discarded.
            if (IPHelpers.CheckForAmbiguousNetworkConfiguration(out sMessage))
            {
                m_DeviceAlarmDelegate.Fire(this, new DeviceAlarmEventArgs(m_CommsFactoryDeviceUID,
                                                               DeviceAlarms.AmbiguousNetworkConfigurationDetected,
                                                               DeviceAlarmState.Raise, new List<string>() { sMessage }));
            }
            else
            {
                m_DeviceAlarmDelegate.Fire(this, new DeviceAlarmEventArgs(m_CommsFactoryDeviceUID,
                                                               DeviceAlarms.AmbiguousNetworkConfigurationDetected,
                                                               DeviceAlarmState.Clear, new List<string>()));
            }
        }

        /// <summary>
        /// Null devices are ignored. Nothing happens either when no controller is stored under
        /// m_LodestarCommsUID or when the stored one is not a LodestarController, so this call has
        /// an effect only after AddController with ControllerType.LodestarController.
        /// </summary>
        public void AddLodestarpassThroughCommunications(ICommunicationDevice iExternalCommsDevice)
        {
            if (iExternalCommsDevice != null)
            {
                LodestarController ctrl = GetCommunicatonsController(m_LodestarCommsUID) as LodestarController;
                if (ctrl != null)
                    ctrl.AddLodestarComms(iExternalCommsDevice);
            }
        }

        /// <summary>
        /// Counterpart of AddLodestarpassThroughCommunications, with the same silent no-op when no
        /// Lodestar controller is registered.
        /// </summary>
        public void RemoveLodestarPassthroughCommunications(ICommunicationDevice iExternalCommsDevice)
        {
            if (iExternalCommsDevice != null)
            {
                LodestarController ctrl = GetCommunicatonsController(m_LodestarCommsUID) as LodestarController;
                if (ctrl != null)
                    ctrl.RemoveLodestarComms(iExternalCommsDevice);
            }
        }

        /// <summary>
        /// Takes no device, unlike add and remove, and is a no-op under the same conditions.
        /// </summary>
        public void ClearLodestarPassthroughCommunications()
        {
            LodestarController ctrl = GetCommunicatonsController(m_LodestarCommsUID) as LodestarController;
            if (ctrl != null)
                ctrl.ClearLodestarController();
        }

        /// <summary>
        /// Gets a list of available serial ports/commsdevices for use
        /// </summary>
        /// <param name="bIncludePCPorts">In the list is to include the PC Ports.</param>
        /// <returns>The list of available ports</returns>
        public List<string> GetAvailablePorts(bool bIncludePCPorts)
        {
            // Builds the combined port list in two passes. In the controller pass, navigation and
            // Ethernet controllers contribute all their ports, inserted at the front as a block;
            // other controllers contribute all ports when bIncludePCPorts is true, otherwise only
            // ports whose names contain "iWAND". In the device pass, each cached device is added
            // by name unless it is a StandardSerial with PC ports excluded, a UDPPort, or a name
            // that already occurs inside an entry from the first pass.
            List<string> sAllPorts = new List<string>();

            foreach (KeyValuePair<DeviceUID, ICommunicationsController> kvpUIDAndController in m_CommunicationControllers)
            {
                if (kvpUIDAndController.Value is INavigationController || kvpUIDAndController.Value is EthernetController)
                {
                    // Insert Navigator and Ethernet ports at beginning of port list
                    sAllPorts.InsertRange(0, kvpUIDAndController.Value.GetAvailablePorts());
                }
                else if (bIncludePCPorts)
                {
                    sAllPorts.AddRange(kvpUIDAndController.Value.GetAvailablePorts());
                }
                else
                {
                    // With PC ports excluded, a controller that is neither navigation nor Ethernet
                    // can still contribute ports whose names contain "iWAND"; the match is
                    // case-sensitive.
                    List<string> ctrlPorts = kvpUIDAndController.Value.GetAvailablePorts();
                    for (int i=0;i<ctrlPorts.Count;i++)
                    {
                        if (ctrlPorts[i].Contains("iWAND"))
                        {
                            sAllPorts.Add(ctrlPorts[i]);
                        }
                    }
                }

            }

            foreach (KeyValuePair<string, ICommunicationDevice> kvpNameAndDevice in m_CommunicationDevices)
            {
                if (kvpNameAndDevice.Value != null)
                {
                    bool bAddIt = true;

                    if (kvpNameAndDevice.Value is StandardSerial)
                    {
                        bAddIt = bIncludePCPorts;
                    }
                    // Runs after the StandardSerial check, so a UDPPort is left out whatever
                    // bIncludePCPorts says.
                    if (kvpNameAndDevice.Value is UDPPort)
                    {
                        // Always reject
                        bAddIt = false;
                    }

                    if (bAddIt)
                    {
                        string sCommsDeviceName = kvpNameAndDevice.Value.GetName();

                        bool bIsSubNavPort = false;
                        // The match is by substring: a device named "COM3" is skipped if the list
                        // already holds, say, "NSH 1 COM3". Any entry that contains the name
                        // counts, whichever controller listed it.
                        foreach (string sPort in sAllPorts)
                        {
                            if (sPort.Contains(sCommsDeviceName))
                            {
                                //this is a navigator port. So already in list due to special rule above.
                                bIsSubNavPort = true;
                                break;
                            }
                        }
                        if (!bIsSubNavPort)
                        {
                            sAllPorts.Add(sCommsDeviceName);
                        }
                    }
                }
            }

            // The front insertion above affects only the order handed to the sorter; the comparer
            // settles the final order.
            sAllPorts.Sort(s_CommsSorter);

            return sAllPorts;
        }

        /// <summary>
        /// Gets a list of available ports of a specified type
        /// </summary>
        /// <param name="sPortType">The type of ports wanted</param>
        /// <param name="bIncludePCPorts">True to include the PC Serial Ports</param>
        /// <returns></returns>
        public List<string> GetAvailablePorts(string sPortType, bool bIncludePCPorts)
        {
            // Makes the same two passes as the other overload, filtered by port type. Controllers
            // are asked only for ports of sPortType, and those that are neither navigation nor
            // Ethernet are skipped entirely when bIncludePCPorts is false, with no "iWAND"
            // exception. Cached devices are added when their port type matches case-insensitively
            // and their exact name is not already listed; StandardSerial devices still need
            // bIncludePCPorts.
            List<string> sAllPorts = new List<string>();

            // Get ports from controllers
            foreach (KeyValuePair<DeviceUID, ICommunicationsController> kvpUIDAndController in m_CommunicationControllers)
            {
                if (kvpUIDAndController.Value != null)
                {
                    if (kvpUIDAndController.Value is INavigationController || kvpUIDAndController.Value is EthernetController)
                    {
                        // Insert Navigator and Ethernet ports at beginning of port list
                        sAllPorts.InsertRange(0, kvpUIDAndController.Value.GetAvailablePorts(sPortType));
                    }
                    else if (bIncludePCPorts)
                    {
                        sAllPorts.AddRange(kvpUIDAndController.Value.GetAvailablePorts(sPortType));
                    }
                }
            }

            // Get port from other commsdevices
            foreach (KeyValuePair<string, ICommunicationDevice> kvpNameAndDevice in m_CommunicationDevices)
            {
                if (kvpNameAndDevice.Value != null)
                {
                    string sDevicePortType = kvpNameAndDevice.Value.GetPortType();
                    string sCommsDeviceName = kvpNameAndDevice.Value.GetName();

                    bool bAddIt = true;
                    if(kvpNameAndDevice.Value is StandardSerial)
                    {
                        bAddIt = bIncludePCPorts;
                    }

                    // Both sides are upper-cased, so a device type of "ncuserial" matches a
                    // requested "NCUSerial".
                    if (bAddIt && sDevicePortType.ToUpper() == sPortType.ToUpper())
                    {
                        // Duplicates are detected here by exact string equality, not by the
                        // substring test the other overload uses.
                        if (!sAllPorts.Contains(sCommsDeviceName))
                        {
                            sAllPorts.Add(sCommsDeviceName);
                        }
                    }
                }
            }

            sAllPorts.Sort(s_CommsSorter);
            return sAllPorts;
        }

        /// <summary>
        /// Gets the available navigation controller serial numbers
        /// </summary>
        /// <returns></returns>
        public List<string> GetAvailableControllers()
        {
            // Returns each non-null controller's ToString text in dictionary enumeration order;
            // what the text holds depends on each controller's ToString.
            List<string> sAllControllers = new List<string>();

            //get controllers from navcontrollers
            foreach (KeyValuePair<DeviceUID, ICommunicationsController> kvpSerialAndController in m_CommunicationControllers)
            {
                if (kvpSerialAndController.Value != null)
                {
                    sAllControllers.Add(kvpSerialAndController.Value.ToString());
                }
            }

            return sAllControllers;
        }

        /// <summary>
        /// Copies the non-null controllers into a new list, so callers can change the list without
        /// touching the registry; the controllers themselves are shared.
        /// </summary>
        public List<ICommunicationsController> GetControllers()
        {
            List<ICommunicationsController> allControllers = new List<ICommunicationsController>();

            //get controllers from navcontrollers
            foreach (KeyValuePair<DeviceUID, ICommunicationsController> kvpSerialAndController in m_CommunicationControllers)
            {
                if (kvpSerialAndController.Value != null)
                {
                    allControllers.Add(kvpSerialAndController.Value);
                }
            }

            return allControllers;
        }
        /// <summary>
        /// A new list of the cached devices as they are at the moment of the call; later gets and
        /// releases do not change it.
        /// </summary>
        public List<ICommunicationDevice> GetCommunicationDevices()
        {
            List<ICommunicationDevice> allDevices = new List<ICommunicationDevice>();

            foreach (KeyValuePair<string, ICommunicationDevice> kvpCommsNameToCommunicationDevice in m_CommunicationDevices)
            {
                allDevices.Add(kvpCommsNameToCommunicationDevice.Value);
            }

            return allDevices;
        }

        /// <summary>
        /// Returns a cached device without touching its reference count. Only when the name is not
        /// cached does it fall through to GetDeviceAddRef, which opens the port and counts that
        /// reference. A caller that got a newly opened device this way holds one counted reference;
        /// one that got a cached device holds none.
        /// </summary>
        public ICommunicationDevice GetDevice(string sPort, bool bHighPriority = false)
        {
            ICommunicationDevice commsDevice = null;
            string sDeviceName = WithoutWandDescriptor(sPort);
            if ((m_CommunicationDevices != null) && (!m_CommunicationDevices.TryGetValue(sDeviceName, out commsDevice)))
            {
                commsDevice = GetDeviceAddRef(sPort, bHighPriority);
            }

            return commsDevice;
        }

        /// <summary>
        /// Returns a the specified icommdevice if found.
        /// </summary>
        /// <param name="sPort">The serial number of navigaor or name of port</param>
        /// <returns>The needed comms device or null</returns>
        public ICommunicationDevice GetDeviceAddRef(string sPort, bool bHighPriority = false)
        {
            // The cache and GetPort use the stripped name, while the controller is found by
            // matching the full sPort against each controller's port list. Every non-null result,
            // new or cached, gets one more reference, so each call needs one ReleaseDevice or
            // ReleaseDeviceDontClose. If no controller claims the port, or GetPort throws, the
            // result is null and the cache is unchanged.
            ICommunicationDevice commsDevice = null;
            string sDeviceName = WithoutWandDescriptor(sPort);

            if (!DeviceExists(sDeviceName))
            {
                ICommunicationsController ctrl = GetControllerFromPort(sPort);
                try
                {
                    if (ctrl != null)
                    {
                        commsDevice = ctrl.GetPort(sDeviceName, m_TimeProvider, bHighPriority);

                        if (commsDevice != null)
                        {
                            if (!m_CommunicationDevices.ContainsKey(sDeviceName))
                                m_CommunicationDevices.Add(sDeviceName, commsDevice);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from GetPort are logged and swallowed; commsDevice then stays
                    // null, so no reference is counted.
                    WindowsEvent.Log(ex.ToString());
                }
            }
            else
            {
                commsDevice = m_CommunicationDevices[sDeviceName];
            }

            //Reference Count Stuff
            if (commsDevice != null)
            {
                // The count lives on the device object, so every holder of that name shares it.
                commsDevice.ReferenceCount++;
            }

            return commsDevice;
        }

        /// <summary>
        /// Decrements the reference count on a specified port/device. If the count <= 0 closes down the disposes of the device.
        /// </summary>
        /// <param name="sCommsDeviceName">The port to release</param>
        /// <returns>True if it was closed</returns>
        public bool ReleaseDevice(string sCommsDeviceName)
        {
            // Takes the name with or without the descriptor. Example, for a device at count 0
            // fetched twice through GetDeviceAddRef: count is 2; the first release drops it to 1
            // and returns false; the second drops it to 0, closes it and, if Close returns true,
            // removes it from the cache and returns true. If Close returns false, the entry stays
            // cached with its count at or below zero and false is returned. Unknown names return
            // false with no change.
            bool bReleased = false;
            ICommunicationDevice commsDevice = null;
            sCommsDeviceName = WithoutWandDescriptor(sCommsDeviceName);

            if (DeviceExists(sCommsDeviceName))
            {
                commsDevice = m_CommunicationDevices[sCommsDeviceName];
                if (commsDevice != null)
                {
                    //Reference Count Stuff
                    commsDevice.ReferenceCount--;
                    // Because the test is <=, a count that has already fallen below zero still
                    // leads to a close attempt on each further release.
                    if (commsDevice.ReferenceCount <= 0)
                    {
                        if (commsDevice.Close())
                        {
                            m_CommunicationDevices[sCommsDeviceName] = null;
                            m_CommunicationDevices.Remove(sCommsDeviceName);
                            bReleased = true;
                        }
                    }
                }
            }
            return bReleased;
        }

        /// <summary>
        /// Decrements the reference count on a specified port/device. If the count <= 0 removes the device without closing it.
        /// </summary> 
        /// <param name="sCommsDeviceName">The port to release</param>
        /// <returns>True if released</returns>
        public bool ReleaseDeviceDontClose(string sCommsDeviceName)
        {
            // Counts like ReleaseDevice, but at zero it drops the entry without Close. The device
            // stays open, and whoever still holds it must close it. The factory no longer tracks
            // it, so a later GetDeviceAddRef for that name asks the controller for the port again.
            bool bReleased = false;
            ICommunicationDevice commsDevice = null;
            sCommsDeviceName = WithoutWandDescriptor(sCommsDeviceName);
            if (DeviceExists(sCommsDeviceName))
            {
                commsDevice = m_CommunicationDevices[sCommsDeviceName];
                if (commsDevice != null)
                {
                    //Reference Count Stuff
                    commsDevice.ReferenceCount--;
                    if (commsDevice.ReferenceCount <= 0)
                    {
                        m_CommunicationDevices[sCommsDeviceName] = null;
                        m_CommunicationDevices.Remove(sCommsDeviceName);
                        bReleased = true;
                    }
                }
            }
            return bReleased;
        }

        /// <summary>
        /// Adds a specified navcontroller to the locked set of controllers
        /// </summary>
        /// <param name="ctrl">The communications controller to add</param>
        /// <param name="uid">The UID of the NavController</param>
        /// <returns>True if added</returns>
        public bool AddController(ICommunicationsController ctrl, UID.DeviceUID uid)
        {
            // Adds an already built controller under uid; an existing entry for uid is left in
            // place and false is returned. Unlike the ControllerType overload, this one subscribes
            // no piping handlers, so a navigation controller added here does not forward alarms or
            // events through this factory. It also leaves m_LodestarCommsUID unset, even for a
            // LodestarController.
            bool bAdded = false;
            if (!m_CommunicationControllers.Keys.Contains(uid))
            {
                m_CommunicationControllers.Add(uid, ctrl);
                bAdded = true;
            }

            return bAdded;
        }

        /// <summary>
        /// Adds a specified navcontroller to the locked set of controllers
        /// </summary>
        /// <param name="controllerType">The type of controller to add</param>
        /// <param name="ControllerID">The serial number of the controller to add</param>
        /// <returns>True if added</returns>
        public bool AddController(ControllerType controllerType, DeviceUID ControllerID)
        {
            // Builds the controller for the given type only if ControllerID is not yet registered.
            // Serial and Ethernet controllers are added plainly, and a Lodestar controller also
            // records its UID for the pass-through methods. Navigation and Ethernet-serial hub
            // types both become NavigationSensorHub instances wired to the piping handlers,
            // differing only in the fourth constructor argument. Any other ControllerType value
            // adds nothing and returns false.
            bool bAdded = false;
            if (!m_CommunicationControllers.Keys.Contains(ControllerID))
            {
                switch (controllerType)
                {
                    case ControllerType.SerialController:
                        {   // This is a PC Com port control, so create new PortController      
                            m_CommunicationControllers.Add(ControllerID, new SerialController());
                            bAdded = true;
                        }
                        break;

                    case ControllerType.NetController:
                        EthernetController netController = new EthernetController();
                        m_CommunicationControllers.Add(ControllerID, netController);
                        bAdded = true;
                         break;

                    case ControllerType.LodestarController:
                        // Recorded only on this path, so the pass-through methods find only a
                        // Lodestar controller added through this overload.
                        m_LodestarCommsUID = ControllerID;
                        m_CommunicationControllers.Add(ControllerID, new LodestarController());
                        bAdded = true;
                        break;

                    case ControllerType.NavigationController:
                        {
                            // The as-cast yields null when ControllerID is not a
                            // NavControllerDeviceUID, and the hub is then built with that null.
                            // Connection notices reach NavControllerConnectedHandler through the
                            // constructor's delegate; this path adds no explicit connected
                            // subscription.
                            INavigationController iNavigationController = new NSH.NavigationSensorHub(ControllerID as NavControllerDeviceUID, m_TimeProvider,
                                                                                                              new BaseSuperDelegate(NavControllerConnectedHandler), false, false);
                            if (iNavigationController != null)
                            {
                                iNavigationController.SubscribeTo_DeviceAlarms(new BaseSuperDelegate(NavControllerAlarmUpdateHandler));
                                iNavigationController.SubscribeTo_DeviceEvents(new BaseSuperDelegate(NavControllerEventUpdateHandler));
                                iNavigationController.SubscribeTo_NavControllerPropertyChanged(new BaseSuperDelegate(NavControllerPropertyUpdateHandler));
                                m_CommunicationControllers.Add(ControllerID, iNavigationController);
                                bAdded = true;
                            }
                        }
                        break;
                    case ControllerType.EthernetSerialHub:
                        {
                            INavigationController iNavigationController = new NSH.NavigationSensorHub(ControllerID as NavControllerDeviceUID, m_TimeProvider,
                                                                                                               new BaseSuperDelegate(NavControllerConnectedHandler), true, false);
                            if (iNavigationController != null)
                            {
                                iNavigationController.SubscribeTo_DeviceAlarms(new BaseSuperDelegate(NavControllerAlarmUpdateHandler));
                                iNavigationController.SubscribeTo_DeviceEvents(new BaseSuperDelegate(NavControllerEventUpdateHandler));
                                iNavigationController.SubscribeTo_NavControllerPropertyChanged(new BaseSuperDelegate(NavControllerPropertyUpdateHandler));
                                m_CommunicationControllers.Add(ControllerID, iNavigationController);
                                bAdded = true;
                            }
                        }
                        break;
                }
            }

            return bAdded;
        }

        /// <summary>
        /// Builds a hub from an XML element. It reads the first UID child element for the duplicate
        /// check, loads the hub from the element, and registers it under the UID it has after Load.
        /// The out parameter receives the new hub even when it is not registered; in that case
        /// false is returned and the hub is not wired to the piping handlers.
        /// </summary>
        public bool AddController(XmlElement item, out INavigationController iNavigationController)
        {
            bool bAdded = false;

            XmlElement xeUID = item.GetElementsByTagName("UID")[0] as XmlElement;
            DeviceUID portUID = UID.BaseUID.GenerateUIDFromXML(xeUID) as DeviceUID;

            iNavigationController = new NSH.NavigationSensorHub(null, m_TimeProvider, new BaseSuperDelegate(NavControllerConnectedHandler), false, false);
            if (iNavigationController != null)
            {
                iNavigationController.Load(item);

                if (!m_CommunicationControllers.Keys.Contains(portUID))
                {
                    // Registered under the hub's UID as set by Load, not under portUID, which
                    // serves only for the duplicate check.
                    m_CommunicationControllers.Add(iNavigationController.UID, iNavigationController);
                    iNavigationController.SubscribeTo_DeviceAlarms(new BaseSuperDelegate(NavControllerAlarmUpdateHandler));
                    iNavigationController.SubscribeTo_DeviceEvents(new BaseSuperDelegate(NavControllerEventUpdateHandler));
                    iNavigationController.SubscribeTo_NavControllerPropertyChanged(new BaseSuperDelegate(NavControllerPropertyUpdateHandler));
                    bAdded = true;
                }
            }
            return bAdded;
        }

        /// <summary>
        /// Removes a specified navcontroller from the locked set of controllers
        /// </summary>
        /// <param name="ControllerID">The serial number of the controller to remove</param>
        /// <returns>True if removed</returns>
        public bool RemoveController(UID.DeviceUID ControllerID)
        {
            // Removes only navigation controllers; for a serial, Ethernet or Lodestar controller
            // under ControllerID, the entry stays and false is returned. A navigation controller
            // is deleted, unsubscribed from the four piping handlers, uninitialised and
            // disconnected before it leaves the registry. Any exception is logged and false is
            // returned, possibly after the controller has already been partly shut down.
            bool bRemove = false;
            try
            {
                if (m_CommunicationControllers.Keys.Contains(ControllerID))
                {
                    INavigationController iNavigationController = GetCommunicatonsController(ControllerID) as INavigationController;
                    if (iNavigationController != null)
                    {
                        iNavigationController.Delete();
                        iNavigationController.UnSubscribeTo_NavControllerPropertyChanged(new BaseSuperDelegate(NavControllerPropertyUpdateHandler));
                        iNavigationController.UnSubscribeTo_DeviceAlarms(new BaseSuperDelegate(NavControllerAlarmUpdateHandler));
                        iNavigationController.UnSubscribeTo_DeviceEvents(new BaseSuperDelegate(NavControllerEventUpdateHandler));
                        iNavigationController.UnSubscribeTo_NavControllerConnected(new BaseSuperDelegate(NavControllerConnectedHandler));
                        iNavigationController.UnInitialise();
                        iNavigationController.Disconnect();
                        if (m_CommunicationControllers.Remove(ControllerID))
                        {
                            bRemove = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WindowsEvent.Log(ex);
            }
            return bRemove;
        }

        /// <summary>
        /// The name a device is stored under: the port name without the iWAND descriptor at its end
        /// </summary>
        private static string WithoutWandDescriptor(string sPort)
        {
            // If the descriptor occurs anywhere in sPort, that many characters are cut from the
            // end, so the descriptor is expected as a suffix: "X" followed by the descriptor
            // becomes "X". A name without it is returned unchanged.
            return sPort.Contains(DeviceDescriptors.s__iWANDDescriptor) ? sPort.Remove(sPort.Length - DeviceDescriptors.s__iWANDDescriptor.Length) : sPort;
        }

        /// <summary>
        /// Exact, case-sensitive key lookup; callers pass names already stripped by
        /// WithoutWandDescriptor.
        /// </summary>
        private bool DeviceExists(string sDeviceName)
        {
            return m_CommunicationDevices.Keys.Contains(sDeviceName);
        }

        /// <summary>
        /// Finds the controller that the specified port belongs to.
        /// </summary>
        /// <param name="sPort">The commsDevice/Port to look for</param>
        /// <returns>The controller the port belongs to, or null</returns>
        private ICommunicationsController GetControllerFromPort(string sPort)
        {
            // Scans controllers in dictionary enumeration order. A controller wins if one of its
            // listed ports equals sPort exactly; empty or null port names never match. A port name
            // containing ':' is also claimed by the first EthernetController reached, even when
            // that controller does not list it. An Ethernet controller reached before the exact
            // owner therefore takes such a port. Returns null when nothing matches.
            bool bFound = false;
            ICommunicationsController ctrl = null;

            foreach (KeyValuePair<DeviceUID, ICommunicationsController> kvpUIDintoController in m_CommunicationControllers)
            {
                if (bFound)
                    break;

                if (kvpUIDintoController.Value != null)
                {
                    List<string> sAvailablePorts = kvpUIDintoController.Value.GetAvailablePorts();
                    foreach (string sCommsDevice in sAvailablePorts)
                    {
                        if (!string.IsNullOrEmpty(sCommsDevice) && sPort == sCommsDevice)
                        {
                            ctrl = kvpUIDintoController.Value;
                            bFound = true;
                            break;
                        }
                    }

                    // Also runs on the iteration where an exact match was found; the loop then
                    // ends either here via break or at the top of the next iteration via bFound.
                    if (sPort.Contains(":"))
                    {
                        //This is an ethernetserial port. If an ethernetserial controller exists, go ahead and return it
                        //this will handle creating the port if its not found
                        if (kvpUIDintoController.Value is EthernetController)
                        {
                            ctrl = kvpUIDintoController.Value;
                            break;
                        }
                    }
                }
            }

            return ctrl;
        }

        /// <summary>
        /// Gets a controller with the specified serial id
        /// </summary>
        /// <param name="ControllerID">The serial number</param>
        /// <returns>The NavController or Null</returns>
        public ICommunicationsController GetCommunicatonsController(UID.DeviceUID ControllerID)
        {
            // A linear scan comparing keys with == rather than a dictionary lookup, so the match
            // follows DeviceUID's == operator; returns null when nothing matches.
            ICommunicationsController neededController = null;
            foreach (KeyValuePair<DeviceUID, ICommunicationsController> kvpUIDintoController in m_CommunicationControllers)
            {
                if (kvpUIDintoController.Key == ControllerID)
                {
                    neededController = kvpUIDintoController.Value;
                    break;
                }
            }
            return neededController;
        }

        /// <summary>
        /// Picks the first entry whose key is a NavControllerDeviceUID, by dictionary enumeration
        /// order. Returns null if there is none, or if that entry's value is not an
        /// INavigationController.
        /// </summary>
        public INavigationController GetFirstNavigationController()
        {
            INavigationController iNavigationController = null;

            foreach (KeyValuePair<DeviceUID, ICommunicationsController> kvp in m_CommunicationControllers)
            {
                if (kvp.Key is NavControllerDeviceUID)
                {
                    iNavigationController = kvp.Value as INavigationController;
                    break;
                }
            }

            return iNavigationController;
        }

        /// <summary>
        /// Selects by key type; an entry whose value is not an INavigationController is added as
        /// null rather than skipped.
        /// </summary>
        public List<INavigationController> GetAllNavigationControllers()
        {
            List<INavigationController> iNavigationControllers = new List<INavigationController>();

            foreach (KeyValuePair<DeviceUID, ICommunicationsController> kvp in m_CommunicationControllers)
            {
                if (kvp.Key is NavControllerDeviceUID)
                {
                    iNavigationControllers.Add(kvp.Value as INavigationController);
                }
            }

            return iNavigationControllers;
        }

        /// <summary>
        /// Uses the same selection as GetAllNavigationControllers, so both lists line up entry by
        /// entry when the registry does not change between the calls.
        /// </summary>
        public List<NavControllerDeviceUID> GetNavControllerDeviceUIDs()
        {
            List<NavControllerDeviceUID> nshIDs = new List<NavControllerDeviceUID>();

            foreach (KeyValuePair<DeviceUID, ICommunicationsController> kvp in m_CommunicationControllers)
            {
                if (kvp.Key is NavControllerDeviceUID)
                {
                    nshIDs.Add(kvp.Key as NavControllerDeviceUID);
                }
            }

            return nshIDs;
        }
        
        /// <summary>
        /// Saves the state to XML as a list of childnodes
        /// </summary>
        /// <param name="doc">The document to append to</param>
        /// <param name="e">The parent element to append this sibling to</param>
        /// <returns>True if save was a success</returns>
        public bool Save(XmlDocument doc, XmlElement e)
        {
            // Appends one "NSHs" element under e, then one child inside it per navigation
            // controller. Each child is named by the controller's runtime type name and filled by
            // the controller's own Save. Non-navigation controllers and open devices are not
            // saved, and the method returns true whatever the controllers write.
            XmlElement comms = doc.CreateElement("NSHs");
            e.AppendChild(comms);

            foreach (KeyValuePair<DeviceUID, ICommunicationsController> kvpDeviceUIDAndCtrl in m_CommunicationControllers)
            {
                if (kvpDeviceUIDAndCtrl.Key is NavControllerDeviceUID)
                {
                    INavigationController iNavigationController = kvpDeviceUIDAndCtrl.Value as INavigationController;

                    if (iNavigationController != null)
                    {
                        XmlElement ctrl = doc.CreateElement(iNavigationController.GetType().ToString());
                        iNavigationController.Save(doc, ctrl);
                        comms.AppendChild(ctrl);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Saves template data (data items marked as in config) to XML as a list of childnodes
        /// </summary>
        /// <param name="doc">The document to append to</param>
        /// <param name="e">The parent element to append this sibling to</param>
        /// <returns>True if save was a success</returns>
        public bool GetTemplateData(XmlDocument doc, XmlElement e)
        {
            // Uses the same layout as Save but writes only navigation controllers with
            // ConfigDataItem set, so the output holds just the part marked by SetAsTemplate.
            XmlElement comms = doc.CreateElement("NSHs");
            e.AppendChild(comms);

            foreach (KeyValuePair<DeviceUID, ICommunicationsController> kvpDeviceUIDAndCtrl in m_CommunicationControllers)
            {
                if (kvpDeviceUIDAndCtrl.Key is NavControllerDeviceUID)
                {
                    INavigationController iNavigationController = kvpDeviceUIDAndCtrl.Value as INavigationController;

                    if (iNavigationController != null && iNavigationController.ConfigDataItem)
                    {
                        XmlElement ctrl = doc.CreateElement(iNavigationController.GetType().ToString());
                        iNavigationController.Save(doc, ctrl);
                        comms.AppendChild(ctrl);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Collects keys first and removes afterwards, because RemoveController changes the
        /// dictionary, which cannot happen while it is being enumerated. The type test is exact, so
        /// keys of a type derived from uidType are kept.
        /// </summary>
        private void RemoveControllersOfType(Type uidType)
        {
            List<DeviceUID> ctrlToDelete = new List<DeviceUID>();
            foreach (KeyValuePair<DeviceUID, ICommunicationsController> kvpDeviceUIDAndCtrl in m_CommunicationControllers)
            {
                if (kvpDeviceUIDAndCtrl.Key.GetType() == uidType)
                {
                    ctrlToDelete.Add(kvpDeviceUIDAndCtrl.Key);
                }
            }

            foreach (DeviceUID uid in ctrlToDelete)
            {
                RemoveController(uid);
            }

        }

        /// <summary>
        /// Loads the state from XML
        /// </summary>
        /// <param name="e">The element holding children with data to load</param>
        /// <returns>True if load was a success</returns>
        public bool Load(XmlElement e)
        {
            // Replaces the navigation controllers. Those keyed by exactly NavControllerDeviceUID
            // are removed first; then one hub is built per child of e, which must be a controller
            // element like those Save writes inside "NSHs", and added whatever its Load result.
            // Returns true only if at least one child loaded and none failed or threw. With no
            // children, bReturn stays false. A duplicate UID makes Add throw, which is logged and
            // counted as a failure.
            bool bReturn = false;
            bool bFailed = false;

            RemoveControllersOfType(typeof(NavControllerDeviceUID));

            XmlNodeList nodes = e.ChildNodes;
            if (nodes != null)
            {
                foreach (XmlElement node in nodes)
                {
                    try
                    {
                        INavigationController iNavigationController = new NSH.NavigationSensorHub(null, m_TimeProvider, new BaseSuperDelegate(NavControllerConnectedHandler), false, false);
                        if (iNavigationController != null)
                        {
                            iNavigationController.SubscribeTo_DeviceAlarms(new BaseSuperDelegate(NavControllerAlarmUpdateHandler));
                            iNavigationController.SubscribeTo_DeviceEvents(new BaseSuperDelegate(NavControllerEventUpdateHandler));
                            iNavigationController.SubscribeTo_NavControllerPropertyChanged(new BaseSuperDelegate(NavControllerPropertyUpdateHandler));
                            iNavigationController.SubscribeTo_NavControllerConnected(new BaseSuperDelegate(NavControllerConnectedHandler));
                            // bReturn holds only the latest child's result; earlier failures are
                            // kept through bFailed.
                            bReturn = iNavigationController.Load(node);
                            bFailed |= !bReturn;

                            // Added even when Load returned false, keyed by whatever UID the hub
                            // holds by then.
                            m_CommunicationControllers.Add(iNavigationController.UID, iNavigationController);
                        }
                    }
                    catch (Exception ex)
                    {
                        bFailed = true;
                        WindowsEvent.Log(ex, "Tried to load a CommsDevice that was not recognized in this version.");
                    }
                }
            }

            return bReturn && !bFailed;
        }

        /// <summary>
        /// Merges XML into the registry without removing anything. A child whose UID matches a
        /// registered navigation controller updates it in place; any other child becomes a new hub,
        /// loaded and registered under its own UID. The Load result for new hubs is not checked,
        /// nothing is returned, and, unlike Load, exceptions are not caught here.
        /// </summary>
        public void Update(XmlElement e)
        {
            XmlNodeList nodes = e.ChildNodes;
            if (nodes != null)
            {
                foreach (XmlElement node in nodes)
                {
                    XmlElement xeUID = node.GetElementsByTagName("UID")[0] as XmlElement;
                    DeviceUID portUID = UID.BaseUID.GenerateUIDFromXML(xeUID) as DeviceUID;

                    INavigationController iNavigationController = GetCommunicatonsController(portUID) as INavigationController;
                    if (iNavigationController != null)
                    {
                        iNavigationController.Update(node);
                    }
                    else
                    {
                        iNavigationController = new NSH.NavigationSensorHub(null, m_TimeProvider, new BaseSuperDelegate(NavControllerConnectedHandler), false, false);
                        if (iNavigationController != null)
                        {
                            iNavigationController.SubscribeTo_DeviceAlarms(new BaseSuperDelegate(NavControllerAlarmUpdateHandler));
                            iNavigationController.SubscribeTo_DeviceEvents(new BaseSuperDelegate(NavControllerEventUpdateHandler));
                            iNavigationController.SubscribeTo_NavControllerPropertyChanged(new BaseSuperDelegate(NavControllerPropertyUpdateHandler));
                            iNavigationController.SubscribeTo_NavControllerConnected(new BaseSuperDelegate(NavControllerConnectedHandler));
                            iNavigationController.Load(node);

                            m_CommunicationControllers.Add(iNavigationController.UID, iNavigationController);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the ConfigDataItem flag on every navigation controller; that flag decides what
        /// GetTemplateData writes and what ContainsTemplateData reports.
        /// </summary>
        public void SetAsTemplate(bool bTemplate)
        {
            foreach (KeyValuePair<DeviceUID, ICommunicationsController> kvpDeviceUIDAndCtrl in m_CommunicationControllers)
            {
                if (kvpDeviceUIDAndCtrl.Key is NavControllerDeviceUID)
                {
                    INavigationController iNavigationController = kvpDeviceUIDAndCtrl.Value as INavigationController;
                    if (iNavigationController != null)
                    {
                        iNavigationController.ConfigDataItem = bTemplate;
                    }
                }
            }
        }

        /// <summary>
        /// True when at least one navigation controller has ConfigDataItem set; the loop continues
        /// after a hit, but the result cannot turn back to false.
        /// </summary>
        public bool ContainsTemplateData()
        {
            bool bReturn = false;
            foreach (KeyValuePair<DeviceUID, ICommunicationsController> kvpDeviceUIDAndCtrl in m_CommunicationControllers)
            {
                if (kvpDeviceUIDAndCtrl.Key is NavControllerDeviceUID)
                {
                    INavigationController iNavigationController = kvpDeviceUIDAndCtrl.Value as INavigationController;
                    if (iNavigationController != null && iNavigationController.ConfigDataItem)
                    {
                        bReturn = true;
                    }
                }
            }
            return bReturn;
        }

        /// <summary>
        /// Gets a generic PortType, this function is for when we use a navigator and set it not to be configured
        /// </summary>
        /// <param name="sPort">The port we want the type of</param>
        /// <returns>The PortType of the port</returns>
        private PortType GetPortType(string sPort)
        {
            // A port name containing "NSH Port" maps to NCUSerial and every other name to
            // StandardSerial, so the result is never Unknown.
            PortType ptReturn = PortType.Unknown;
            //This should never really be called as we have defined what generic serial and navigator ports are
            if (sPort.Contains("NSH Port"))
            {
                ptReturn = PortType.NCUSerial;
            }
            else
            {
                ptReturn = PortType.StandardSerial;
            }

            return ptReturn;
        }

        /// <summary>
        /// Returns false only when the delegate field is null; nMaxNotifyRateMs is handed to
        /// SuperDelegate unchanged.
        /// </summary>
        public bool SubscribeTo_NavControllerConnected(BaseSuperDelegate handler, long nMaxNotifyRateMs)
        {
            bool bSuccess = false;
            if (m_NavControllerConnectedDelegate != null)
            {
                m_NavControllerConnectedDelegate.SubscribeTo(handler, nMaxNotifyRateMs);
                bSuccess = true;
            }
            return bSuccess;
        }

        /// <summary>
        /// Does nothing when the delegate field is null.
        /// </summary>
        public void UnSubscribeTo_NavControllerConnected(BaseSuperDelegate handler)
        {
            if (m_NavControllerConnectedDelegate != null)
            {
                m_NavControllerConnectedDelegate.UnSubscribeTo(handler);
            }
        }

        /// <summary>
        /// Subscribers receive each property change on its own, because
        /// NavControllerPropertyUpdateHandler splits batches before firing.
        /// </summary>
        public bool SubscribeTo_NavControllerPropertyChanged(BaseSuperDelegate handler, long nMaxNotifyRateMs)
        {
            bool bSuccess = false;
            if (m_NavControllerPropertyChangedDelegate != null)
            {
                m_NavControllerPropertyChangedDelegate.SubscribeTo(handler, nMaxNotifyRateMs);
                bSuccess = true;
            }
            return bSuccess;
        }

        public void UnSubscribeTo_NavControllerPropertyChanged(BaseSuperDelegate handler)
        {
            if (m_NavControllerPropertyChangedDelegate != null)
            {
                m_NavControllerPropertyChangedDelegate.UnSubscribeTo(handler);
            }
        }

        /// <summary>
        /// The same delegate also carries the factory's own ambiguous-network alarm, so subscribers
        /// see both kinds, told apart by sender.
        /// </summary>
        public bool SubscribeTo_DeviceAlarms(BaseSuperDelegate DeviceAlarmHandler, long nMaxNotifyRate)
        {
            bool bSuccess = false;
            if (m_DeviceAlarmDelegate != null)
            {
                m_DeviceAlarmDelegate.SubscribeTo(DeviceAlarmHandler, nMaxNotifyRate);
                bSuccess = true;
            }
            return bSuccess;
        }

        /// <summary>
        /// Subscribers receive each navigation controller event on its own, with that controller as
        /// sender.
        /// </summary>
        public bool SubscribeTo_DeviceEvents(BaseSuperDelegate DeviceEventHandler, long nMaxNotifyRate)
        {
            bool bSuccess = false;
            if (m_DeviceEventDelegate != null)
            {
                m_DeviceEventDelegate.SubscribeTo(DeviceEventHandler, nMaxNotifyRate);
                bSuccess = true;
            }
            return bSuccess;
        }

        public void UnSubscribeTo_DeviceAlarms(BaseSuperDelegate DeviceAlarmHandler)
        {
            if (m_DeviceAlarmDelegate != null)
            {
                m_DeviceAlarmDelegate.UnSubscribeTo(DeviceAlarmHandler);
            }
        }

        public void UnSubscribeTo_DeviceEvents(BaseSuperDelegate DeviceEventHandler)
        {
            if (m_DeviceEventDelegate != null)
            {
                m_DeviceEventDelegate.UnSubscribeTo(DeviceEventHandler);
            }
        }

        #region Piping Functions

        /// <summary>
        /// Handles updates from navcontrollers when they change properties and then passes the update onto the parent
        /// </summary>
        /// <param name="sender">The navcontroller that updated</param>
        /// <param name="eaList">The eventargs</param>
        public void NavControllerPropertyUpdateHandler(object sender, IList<EventArgs> eaList)
        {
            // Fires a batch of event args one by one and keeps the original sender, so subscribers
            // see the navigation controller rather than the factory as the source; an empty list
            // fires nothing.
            foreach (EventArgs ea in eaList)
            {
                if (m_NavControllerPropertyChangedDelegate != null)
                {
                    m_NavControllerPropertyChangedDelegate.Fire(sender, ea);
                }
            }
        }

        /// <summary>
        /// Reached through the delegate each hub gets at construction and, for hubs made by Load
        /// and Update, through an explicit subscription as well.
        /// </summary>
        public void NavControllerConnectedHandler(object sender, IList<EventArgs> eaList)
        {
            foreach (EventArgs ea in eaList)
            {
                if (m_NavControllerConnectedDelegate != null)
                {
                    m_NavControllerConnectedDelegate.Fire(sender, ea);
                }
            }
        }

        /// <summary>
        /// Handles alarms that have risen on the navcontroller and passes it up the chain.
        /// </summary>
        /// <param name="sender">The NavController was changed</param>
        /// <param name="eaList">The eventargs</param>
        public void NavControllerAlarmUpdateHandler(object sender, IList<EventArgs> eaList)
        {
            // Alarms from every navigation controller land on the same delegate as the factory's
            // network alarm.
            foreach (EventArgs ea in eaList)
            {
                if (m_DeviceAlarmDelegate != null)
                {
                    m_DeviceAlarmDelegate.Fire(sender, ea);
                }
            }
        }

        /// <summary>
        /// Handles events from the navcontroller and passes it up the chain.
        /// </summary>
        /// <param name="sender">The object raising the event</param>
        /// <param name="eaList">The event args that are triggered</param>
        public void NavControllerEventUpdateHandler(object sender, IList<EventArgs> eaList)
        {
            // Splits batches like the other piping handlers, feeding m_DeviceEventDelegate.
            foreach (EventArgs ea in eaList)
            {
                if (m_DeviceEventDelegate != null)
                {
                    m_DeviceEventDelegate.Fire(sender, ea);
                }
            }
        }
        #endregion //Piping Functions
    }
}
