using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Net;
using Ixmebex.Communication;

[System.SerializableAttribute()]
public class NCUControlPort : AsynchronousNetworkClient
{
    public NCUControlPort() { }

    /// <summary>
    /// The final false is passed as the base client's high-priority flag, so the control port never
    /// runs at high priority.
    /// </summary>
    public NCUControlPort(IPAddress ipAddress, int nPort, Ixmebex.Time.ITimeProvider itp)
        : base(ipAddress, nPort, itp, false)
    { }

    #region DataDecoding

    /// <summary>
    /// No data is decoded from the control port.
    /// </summary>
    /// <param name="dataBytes"></param>
    /// <returns>Always null</returns>
    protected override DataPacket DecodeData(byte[] dataBytes)
    {
        // Nothing read on the control port becomes a packet, so callers get null rather than an
        // empty packet.
        return null;
    }
    #endregion

    #region Interface Methods

    /// <summary>
    /// Set the ports to trigger on rising edge, 30ms long
    /// </summary>
    public void SetTriggerDefaults()
    {
        // The width is in microseconds, as in SetTriggerLength, so 30000 gives the 30 ms pulse.
        Transmit(Encoding.ASCII.GetBytes("outsense normal output normal width 30000\r\n"));
    }
    
    /// <summary>
    /// Set the trigger mode to positive edge or negative
    /// </summary>
    /// <param name="bPositive"></param>
    /// <returns></returns>
    public bool SetTriggerType(bool bPositive)
    {
        bool bSent = false;

        // r is sent for a positive edge and f for any other value; the result is whatever Transmit
        // returned.
        if (bPositive == true)
        {
            bSent = Transmit(Encoding.ASCII.GetBytes("edge r\r\n"));
        }
        else
        {
            bSent = Transmit(Encoding.ASCII.GetBytes("edge f\r\n"));
        }

        return bSent;
    }

    /// <summary>
    /// Set the length of the trigger pulse
    /// </summary>
    /// <param name="nLengthMicroseconds"></param>
    /// <returns></returns>
    public bool SetTriggerLength(int nLengthMicroseconds)
    {
        bool bSent = false;

        // There is no range check, so a zero or negative length is sent as written.
        bSent = Transmit(Encoding.ASCII.GetBytes(string.Format("width {0}\r\n", nLengthMicroseconds)));

        return bSent;
    }

    public void SetPortFunction(PortFunction ePortFunction)
    {
        // The command argument is the enum value's Description attribute text, so changing that
        // attribute changes what is sent.
        string sPortFunction = Ixmebex.Helpers.EnumSupport.GetDescriptionAttributeFromEnumValue(ePortFunction);
        
        Transmit(Encoding.ASCII.GetBytes(string.Format("func {0}\r\n", sPortFunction)));
    }

    /// <summary>
    /// Flush the data stream
    /// </summary>
    public void Flush()
    {
        Transmit(Encoding.ASCII.GetBytes(string.Format("flush\r\n")));
    }

    public override void SyncToTimeMessageNow()
    {
        Transmit(Encoding.ASCII.GetBytes(string.Format("timesync\r\n")));
    }

    /// <summary>
    /// Sets up the port to associate with a data port
    /// </summary>
    /// <param name="sName"></param>
    /// <returns></returns>
    public bool SetTriggerPortAssociation(string sName)
    {
        bool bSent = false;

        // The first four characters are dropped and the rest is sent. A name shorter than four
        // characters throws ArgumentOutOfRangeException, and null throws NullReferenceException.
        string sTriggerNumber = sName.Remove(0, 4);

        bSent = Transmit(Encoding.ASCII.GetBytes(string.Format("ppssource {0}\r\n", sTriggerNumber)));

        return bSent;
    }

    #endregion
}
