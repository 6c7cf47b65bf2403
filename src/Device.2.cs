using System.Xml.Serialization;

namespace can_programmer
{
    /// Описывает устройство: Имя, Id, содержит набор сообщений
    [XmlRoot("devices")]
    public class Device
    {
        public string Id = "";
        public string Name = "";
        public int PageSize;
        public string CanId = "";

        /// <summary>
        /// The parameterless constructor lets XmlSerializer create instances.
        /// </summary>
        private Device() { }

        public Device(string name, string canId, int pageSize)
        {
            Name = name;
            PageSize = pageSize;
            CanId = canId;
        }
    }
}
