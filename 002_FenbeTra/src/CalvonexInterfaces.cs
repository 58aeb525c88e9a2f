using System.Net;

namespace FenbeTra
{
    /// <summary>
    /// Screens that subscribe to the network events add and remove their handlers through these.
    /// </summary>
    public interface INetworkEvents
    {
        void AddNetworkEvents();
        void RemoveNetworkEvents();
    }

    public interface IWidgetEvents
    {
        void AddWidgetEvents();
        void RemoveWidgetEvents();
    }

    public interface IEvents
    {
        void ReRegisterEvents();
    }

    /// <summary>
    /// Platform information given to CalvonexNetworkHandler2.SetEmulatorInfo.
    /// </summary>
    public interface IDeviceInfo
    {
        bool IsRunningOnDevice();
        bool IsRunningOnPhone();
    }

    /// <summary>
    /// Platform subnet mask lookup given to CalvonexNetworkHandler2.SetPlatformSubnetMask.
    /// </summary>
    public interface IOnSubnetMask
    {
        IPAddress GetSubnetMask(IPAddress ipAddress);
    }

    public interface INetworkStatus
    {
        bool IsNetworkConnected();
    }
}
