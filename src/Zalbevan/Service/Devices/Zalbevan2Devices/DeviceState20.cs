namespace Zalbevan.Service.Devices.Zalbevan2Devices
{
    using System;

    /// <summary>The state of a Zalbevan2 device: the rotation of its image in degrees.</summary>
    public class DeviceState20 : DeviceState
    {
        public DeviceState20(String deviceId) : base(deviceId)
        {
        }

        public Int32 ImageRotation { get; private set; }

        public void SetImageRotation(Int32 imageRotation)
        {
            this.ImageRotation = imageRotation;
            ServiceTelemetrySender.Count(ServiceTelemetrySender.ImageRotationsCounter);
            Tracer.Trace($"Device {this.DeviceId} image rotation: {imageRotation}");
        }
    }
}
