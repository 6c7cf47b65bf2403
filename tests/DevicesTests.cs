/*
 * Deserializes Devices.xml from the working folder and checks it holds exactly the five expected
 * devices, by name, hex CAN id and page size, in file order.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using can_programmer;
using Xunit;

public class DevicesTests
{
    [Fact]
    public void ShippedDevicesXmlGivesTheStandardDevices()
    {
        // Read as the MainWindow constructor reads it, from the working folder.
        XmlSerializer formatter = new XmlSerializer(typeof(Device[]));
        Device[] devices;
        // A missing file gets created empty, and deserializing it throws, failing the test.
        using (FileStream fs = new FileStream("Devices.xml", FileMode.OpenOrCreate))
        {
            devices = (Device[])formatter.Deserialize(fs);
        }

        // Parsed as TypeDeviceBox_SelectionChanged parses the id.
        var read = devices.Select(d => (d.Name, Convert.ToInt32(d.CanId, 16), d.PageSize)).ToArray();
        Assert.Equal(new[]
        {
            ("BLE модем", 0x700, 1024),
            ("Датчик угла на раме", 0x701, 1024),
            ("Датчик угла на стреле", 0x702, 1024),
            ("Датчик угла на отвале", 0x703, 1024),
            ("БКУ", 0x704, 2048),
        }, read);
    }
}
