using System;

namespace can_programmer
{
    /// <summary>
    /// Serializable so device lists can be saved or loaded; parameterless constructor kept for
    /// deserializers.
    /// </summary>
    [Serializable]
    public class Device
    {
        public string Name { get; set; }
        /// <summary>
        /// CanId is stored as text, unparsed and unvalidated.
        /// </summary>
        public string CanId { get; set; }
        public int PageSize { get; set; }

        public Device() { }
        public Device(string name, string canId, int pageSize)
        {
            Name = name;
            CanId = canId;
            PageSize = pageSize;
        }
    }
}
