using System;
using System.IO.Ports;
using Ixmebex.Helpers;

namespace Ixmebex.Communication
{
    /// <summary>
    /// Maps serial settings to and from the DataParityStop values, whose descriptions spell them ("8-N-1").
    /// </summary>
    public static class PortSettings
    {
        public static DataParityStop CombineDataParityStop(int nDataBits, Parity eParity, StopBits eStopBits)
        {
            string sSettings = string.Format("{0}-{1}-{2}", nDataBits, eParity.ToString()[0], (int)eStopBits);
            foreach (DataParityStop eDataParityStop in Enum.GetValues(typeof(DataParityStop)))
            {
                if (EnumSupport.GetDescriptionAttributeFromEnumValue(eDataParityStop) == sSettings)
                {
                    return eDataParityStop;
                }
            }
            return DataParityStop.Invalid;
        }

        /// <summary>
        /// Splits a DataParityStop value into its settings; Invalid gives 8 data bits, no parity, one stop bit.
        /// </summary>
        public static void SplitDataParityStop(DataParityStop eDataParityStop, out int nDataBits, out Parity eParity, out StopBits eStopBits)
        {
            nDataBits = 8;
            eParity = Parity.None;
            eStopBits = StopBits.One;

            string[] settings = EnumSupport.GetDescriptionAttributeFromEnumValue(eDataParityStop).Split('-');
            if (settings.Length == 3)
            {
                nDataBits = int.Parse(settings[0]);
                eParity = settings[1] == "O" ? Parity.Odd : settings[1] == "E" ? Parity.Even : Parity.None;
                eStopBits = (StopBits)int.Parse(settings[2]);
            }
        }
    }
}
