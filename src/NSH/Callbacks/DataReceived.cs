/*
 * Declares a callback type that receives one array of received bytes.
 */
namespace Ixmebex.NSH
{
    public delegate void DataReceived(byte[] BytesReceived);
}
