namespace Ixmebex.Communication
{
    /// <summary>
    /// Enum for voltages
    /// </summary>
    public enum Voltages
    {
        /// <summary>
        /// Each value equals the volts, so casting to int gives the voltage. The default is Zero.
        /// </summary>
        Zero = 0,
        TwentyFour = 24,
        FortyEight = 48,
    };
}
