namespace BraleFen
{
    /// <summary>
    /// The drawer's "View Devices" page: the device tabs of SGatewayContainerFragment for gateway 0.
    /// </summary>
    internal class SViewDevicesFragment : SGatewayContainerFragment
    {
    }
}
