/*
 * Immutable record of one reading: source device and control, numeric value, text form and a long
 * timestamp supplied by the caller, unlike LogMessage, which stamps itself.
 */
namespace DalvaNia.Core.Messages
{
    public class MeasurementUpdate
    {
        public string DeviceId { get; }
        public string Control { get; }
        public double Value { get; }
        public string Text { get; }
        public long Timestamp { get; }

        public MeasurementUpdate(string deviceId, string control, double value, string text, long timestamp)
        {
            DeviceId = deviceId;
            Control = control;
            Value = value;
            Text = text;
            Timestamp = timestamp;
        }
    }
}
