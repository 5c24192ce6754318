/*
 * Reads and sets an integer sync offset; the setter returns a bool.
 */
namespace Ixmebex.Communication
{
    public interface ITimeSync
    {
        int GetSyncOffset();
        bool SetSyncOffset(int nOffset);
    }
}
