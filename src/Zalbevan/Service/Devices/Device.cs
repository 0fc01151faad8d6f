namespace Zalbevan.Service
{
    using System;
    using System.Linq;

    using Zalbevan.Service.Devices;

    public enum DeviceType
    {
        Zalbevan1,
        Zalbevan2
    }

    public static class DeviceTypeExtensions
    {
        public static String GetDisplayName(this DeviceType type)
        {
            return type == DeviceType.Zalbevan1 ? "Zalbevan 1.0" : "Zalbevan 2.0";
        }
    }

    /// <summary>A connected device.</summary>
    public class Device
    {
        public Device(String id, DeviceType type)
        {
            this.Id = id;
            this.Type = type;
        }

        public String Id { get; }

        public DeviceType Type { get; }
    }

    /// <summary>The connected devices of one type, as the device bus reports them.</summary>
    public class DeviceManager
    {
        private Device[] _devices;

        public DeviceManager(DeviceType type)
        {
            this._devices = DeviceBus.GetDevices(type);
        }

        public Device[] GetDevices()
        {
            return this._devices.ToArray();
        }

        public Boolean HasDevices(DeviceType type)
        {
            return this._devices.Any(device => device.Type == type);
        }

        /// <summary>Lets the devices go; the manager holds none afterwards.</summary>
        public void Release()
        {
            this._devices = Array.Empty<Device>();
        }
    }

    /// <summary>The state the service keeps for one device.</summary>
    public abstract class DeviceState
    {
        protected DeviceState(String deviceId)
        {
            this.DeviceId = deviceId;
        }

        public String DeviceId { get; }
    }
}
