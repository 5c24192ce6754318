/*
 * Lists Idle, then XModem, CRC, Erase, Program and Verify in declaration order.
 */
namespace Ixmebex.Communication
{
    public enum FPGAUpdateStatus
    {
        Idle,
        XModem,
        CRC,
        Erase,
        Program,
        Verify
    }
}
