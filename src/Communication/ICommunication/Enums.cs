/*
 * Lists the serial frame formats as data bits, parity and stop bits. Each member carries a
 * Description attribute with its short form, such as 8-N-1, which can be read through reflection
 * or TypeDescriptor for display.
 */
using System.ComponentModel;

namespace Ixmebex.Communication
{
    public enum DataParityStop
    {
        /// <summary>
        /// Invalid is 0, the default of an unset field of this type; UDPPort always reports it
        /// because serial framing does not apply there.
        /// </summary>
        [Description("Invalid")]
        Invalid = 0,
        [Description("8-N-1")]
        DataParityStop_8_N_1 = 1,
        [Description("8-O-1")]
        DataParityStop_8_O_1 = 2,
        [Description("8-E-1")]
        DataParityStop_8_E_1 = 3,
        [Description("8-N-2")]
        DataParityStop_8_N_2 = 4,
        [Description("8-O-2")]
        DataParityStop_8_O_2 = 5,
        [Description("8-E-2")]
        DataParityStop_8_E_2 = 6,
        /// <summary>
        /// Values 7 to 12 repeat the 1 to 6 pattern with 7 data bits: none, odd and even parity
        /// with one stop bit, then the same three with two.
        /// </summary>
        [Description("7-N-1")]
        DataParityStop_7_N_1 = 7,
        [Description("7-O-1")]
        DataParityStop_7_O_1 = 8,
        [Description("7-E-1")]
        DataParityStop_7_E_1 = 9,
        [Description("7-N-2")]
        DataParityStop_7_N_2 = 10,
        [Description("7-O-2")]
        DataParityStop_7_O_2 = 11,
        [Description("7-E-2")]
        DataParityStop_7_E_2 = 12
    };
}
