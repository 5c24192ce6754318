/*
 * Declares a single operation that turns on trigger port events.
 */
namespace Ixmebex.Communication
{
    public interface IStandardSerial
    {
        void EnableTriggerPortEvents();
    }
}
