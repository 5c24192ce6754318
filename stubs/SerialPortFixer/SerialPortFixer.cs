// Stand-in for SerialPortFixer, a Windows-only fix that clears a serial port driver's error
// flags before the port is opened. There is no such driver state here: it leaves the port as it is.
namespace ns
{
    public static class SerialPortFixer
    {
        public static void Execute(string portName)
        {
        }
    }
}
