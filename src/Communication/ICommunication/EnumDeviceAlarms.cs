/*
 * Gives every alarm type a fixed numeric ID. Each member has an explicit value, so reordering or
 * inserting members never shifts existing IDs. The values fall into three ranges: 1 to 5, 11 to
 * 21, and 2100 upward.
 */
namespace Ixmebex.Communication
{
    /// <summary>
    /// Enumaration of alarm types and corresponding ID. Note that some of the alarms
    /// are device specific and will be ignored by other devices.
    /// </summary>
    public enum DeviceAlarms
    {
        //All Devices            
        RS232Alarm = 1,
        /// <summary>
        /// The explicit numbers are the IDs exchanged with devices, so changing one changes which
        /// alarm a received ID maps to.
        /// </summary>
        RS485Alarm = 2,
        RS485TransponderAlarm = 3,
        EthernetAlarm = 4,
        ForceOutputMode = 5,

        //Vessel Braodband transponders
        CoreResetAlarm = 11,
        /// <summary>
        /// The second group starts at 11, so values 6 to 10 belong to no member.
        /// </summary>
        FourVoltRailAlarm = 12,
        PRBSGenerationAlarm = 13,
        PRBSGenerationRateAlarm = 14,
        PRBSStatusAlarm = 15,
        NTPStatusAlarm= 16,
        D1ConnectionFailed = 17,
        InternalParamsIncomplete = 18,
        TemperatureServiceAlarm = 19,
        BoardTemperatureReadout = 20,
        FPGATemperatureReadout = 21,

        /// <summary>
        /// The third group begins at 2100 without a heading comment; values 22 to 2099 are
        /// unassigned in this enum.
        /// </summary>
        NoDataBeingReceived = 2100,
        ConnectionToNCUFailed = 2101,
        HDOPVeryBadQualityPositioning = 2102,
        TransceiverFirmwareversion = 2103,
        TransceiverAddressFailure = 2104,
        NoGPSAidingBeingReceived = 2105,
        NoTimeSynchronisationforINS = 2106,
        /// <summary>
        /// 2107 is skipped, as are 2119, 2125 and 2131 further down, so these IDs cannot be worked
        /// out by counting members.
        /// </summary>
        TransceiverPhaseCalSpread = 2108,
        BeaconUsingPPAngles = 2109,
        ReportSDLimitExceeded = 2110,
        GPSFixQualityBad = 2111,
        No1PPSReceived = 2112,
        AttitudeUnsettled = 2113,
        GyroCompattUnsettled = 2114,
        GyroCompattOff = 2115,
        INSNoAiding = 2116,
        INSMUSBLRejected = 2117,
        BeaconTilted = 2118,
        GoodsampleCount = 2120,
        RejectAcoustics = 2121,
        QJSumLimit = 2122,
        SNRLimit = 2123,
        SignalLevelLimit = 2124,
        BeaconAge = 2126,
        LeverAge = 2127,
        MaxHorizDist = 2128,
        KalmanSigmaTest = 2129,
        NotProvidedToKalman = 2130,
        ReportOutputRateTooHigh = 2132,
        NSHNotExternallySynchronised = 2133,
        ERAInvalidDataBlue = 2134,
        ERAInvalidDataYellow = 2135,
        TODCloseToSyncBoundary = 2136,
        /// <summary>
        /// IDs jump from 2136 to 2533 and again from 2535 to 2540; the highest member is 2546.
        /// </summary>
        WithinTenPercentOfMaxRange = 2533,
        HPTProtocolVersion = 2534,
        NSHFirmwareVersion = 2535,
        TelegramReceivedInFuture = 2540,
        TelegramReceivedInPast = 2541,
        JavadBaselineNotFixed = 2542,
        MissingNavigationBit = 2543,
        AmbiguousNetworkConfigurationDetected = 2544,
        DeploymentMachineFault = 2545,
        DeploymentMachineSpeedToHighWithPoleDown = 2546
    }
}
