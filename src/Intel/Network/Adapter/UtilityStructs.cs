/*
 * Two plain holders of untyped values: one for a DCB setting's name, display name and display
 * value, and one for an adapter's status fields, several paired with a string form.
 */
namespace Intel.Network.Adapter
{
    internal class DcbSetting
    {
        public object Name;
        public object DisplayName;
        public object DisplayValue;
    }
    internal class AdapterStats{
        public object Name;
        public object LinkStatus;
        public object MediaType;
        public object MediaTypeString;
        public object DeviceStatus;
        public object DeviceStatusString;
        public object Temperature;
        public object TemperatureString;
        public object EEE;
        public object EEEString;
    }
}
