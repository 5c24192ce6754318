/*
 * Declares small shared enums: CommsResult, with Unknown as -1 and Ok as 0, ControllerType, marked
 * serializable, and DeviceAlarmState.
 */
using System;

namespace Ixmebex.Communication
{
    public enum CommsResult { Unknown = -1, Ok = 0, Failed, TimedOut }
    [Serializable]
    public enum ControllerType { SerialController, NavigationController, NetController, LodestarController, EthernetSerialHub };
    public enum DeviceAlarmState { Raise, ReIssue, Clear }
}
