using System.Xml;

namespace Devices
{
    /// <summary>A general device: what it does comes from its driver.</summary>
    public class IOGeneral : Device
    {
        public IOGeneral(XmlNode node) : base(node)
        {
        }
    }
}
