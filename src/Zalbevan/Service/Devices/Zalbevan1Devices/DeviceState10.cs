namespace Zalbevan.Service.Devices.Zalbevan1Devices
{
    using System;

    /// <summary>The state of a Zalbevan1 device; it takes no image rotation.</summary>
    public class DeviceState10 : DeviceState
    {
        public DeviceState10(String deviceId) : base(deviceId)
        {
        }
    }
}
