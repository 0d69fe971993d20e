namespace Norvirex.Common.DeviceControl
{
    /// <summary>
    /// Direction of a device connection's timeout or shutdown.
    /// </summary>
    public enum BrConnectionDirection
    {
        In,
        Out,
        Both
    }
}
