namespace AppControl.Extension.Service
{
    /// <summary>
    /// Direction of a socket timeout or shutdown; each alias is the same value.
    /// </summary>
    public enum ConnectionDirection
    {
        Receive = 0,
        COIN = Receive,
        Send = 1,
        COOUT = Send,
        COBOTH = 2,
    }
}
