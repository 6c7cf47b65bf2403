using System;
using System.Xml.Serialization;

namespace can_programmer
{
    /// <summary>
    /// Описывает устройство: Имя, Id, содержит набор сообщений
    /// Serializable so device lists can be saved or loaded; parameterless constructor kept for
    /// deserializers.
    /// </summary>
    [Serializable]
    [XmlRoot("devices")]
    public class Device
    {
        public string Id { get; set; } = "";
        public string Name { get; set; }
        /// <summary>
        /// CanId is stored as text, unparsed and unvalidated.
        /// </summary>
        public string CanId { get; set; }
        public int PageSize { get; set; }

        /// <summary>
        /// The parameterless constructor lets XmlSerializer create instances.
        /// </summary>
        public Device() { }

        public Device(string name, string canId, int pageSize)
        {
            Name = name;
            CanId = canId;
            PageSize = pageSize;
        }
    }
}
