/*
 * Immutable notice that the named port was opened (IsOpen true) or closed.
 */
namespace DalvaNia.Core.Messages
{
    public class PortStatusChanged
    {
        public string PortName { get; }
        public bool IsOpen { get; }

        public PortStatusChanged(string portName, bool isOpen)
        {
            PortName = portName;
            IsOpen = isOpen;
        }
    }
}
