/*
 * Holds the window's shared state and its start-up, page splitting and checksum logic. The
 * constructor loads the device list from Devices.xml, falling back to the built-in list, fills the
 * combo boxes and sets default selections; those selections run the handlers that set CAN_ID,
 * PageSize and the bit rates. bytecounter turns arrayBin into writeBytes, a page-by-byte grid
 * padded with 0xFF, plus the flat copy arrayExtendedBin. CRC32 then checksums a page or the whole
 * padded image for the transfer routines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.Timers;

namespace can_programmer
{
    public partial class MainWindow : Window
    {
        //В конструкторе
        private int PageSize;

        //В TypeDeviceBox_SelectionChanged
        private int CAN_ID;
        /// <summary>
        /// Static, so one port instance is shared by all runs; RunHacker sets it up again each
        /// time.
        /// </summary>
        private static SerialPort serialPort = new SerialPort();
        private readonly int[] Speeds = { 20, 50, 100, 125, 250, 500, 800, 1000 };

        //В обработчике кнопки отправки
        private byte[] arrayBin; //В байтовом представлении
        private byte[] arrayExtendedBin; //С учетом заполнения
        private int pagesCount;
        private int bytesCount;
        /// <summary>
        /// Indexed [page, byte] and filled by bytecounter.
        /// </summary>
        private byte[,] writeBytes;
        private bool isLoadedFile;
        private bool isAnswer;
        private bool isAnswerPage;
        /// <summary>
        /// Reply code set by the reader threads: "01" to "04" for device replies, "7" or "13" for
        /// adapter status bytes.
        /// </summary>
        private string msgAns;

        //SpeedBox_SelectionChanged
        private bool isOpenningPort;

        //FileBtn_Click
        private Thread foxTh;
        private Thread foxReadTh;
        private IntPtr handle;
        private int bdrFox;
        private Thread hackerTh;
        private Thread hackerReadTh;
        private string bdrHacker;

        //PortBox_SelectionChanged
        private string portName;
        private string[] serialPorts;
        private static System.Timers.Timer aTimer;
        /// <summary>
        /// Static because the static OnTimedEvent sets it.
        /// </summary>
        private static bool isTimeout = false;

        //Список стандартных устройств
        private Dictionary<string, dynamic[]> StandartDevices = new Dictionary<string, dynamic[]>() {
                    {"BLE модем",  new object[]{"0x700",1024} },
                    {"Датчик угла на раме",new object[]{ "0x701", 1024} },
                    {"Датчик угла на стреле", new object[]{ "0x702", 1024} },
                    { "Датчик угла на отвале", new object[]{ "0x703", 1024}},
                    {"БКУ", new object[]{ "0x704",2048} },
        };

        //Список устройств на основе списка стандартных - постоянен
        private Dictionary<string, dynamic[]> Devices = new Dictionary<string, dynamic[]>();

        private string filePath;
        private bool showSecretLog = false;
        XmlSerializer formatter = new XmlSerializer(typeof(Device[]));

        /// <summary>
        /// Sixteen-entry table for a CRC computed four bits at a time; the entry at index 1 is the
        /// polynomial 0x04C11DB7.
        /// </summary>
        private uint[] CRC_TABLE = new uint[]{
            0x00000000, 0x04C11DB7, 0x09823B6E, 0x0D4326D9, 0x130476DC, 0x17C56B6B,0x1A864DB2,
            0x1E475005, 0x2608EDB8, 0x22C9F00F, 0x2F8AD6D6, 0x2B4BCB61,0x350C9B64,0x31CD86D3,
            0x3C8EA00A, 0x384FBDBD
        };

        public MainWindow()
        {
            InitializeComponent();

            //Читаем Devices, если ошибка то берём стандартные устройства
            try
            {
                // OpenOrCreate leaves an empty file when none exists; deserializing it throws,
                // which leads to the built-in list.
                using (FileStream fs = new FileStream("Devices.xml", FileMode.OpenOrCreate))
                {
                    foreach (Device dev in (Device[])formatter.Deserialize(fs))
                    {
                        try
                        {
                            // A duplicate name makes Add throw and the empty catch skips it, so
                            // the first entry with a given name wins.
                            Devices.Add(dev.Name, new object[] { dev.CanId, dev.PageSize });
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("ОШИБКА " + ex.Message);
                GetStandartDevices();
            }

            // A file that parses but lists no devices also falls back to the built-in list.
            if (Devices.Count == 0) { GetStandartDevices(); }

            StartBtn.IsEnabled = false;
            ProgressBar.Visibility = Visibility.Hidden;
            StatusLbl.Content = "Выберите файл для загрузки";

            HardwareBox.Items.Add("CAN-fox");
            HardwareBox.Items.Add("CAN-hacker");
            HardwareBox.SelectedIndex = 0;


            foreach (var device in Devices) { TypeDeviceBox.Items.Add(device.Key); }

            foreach (var spd in Speeds) { SpeedBox.Items.Add(spd); }

            // These selections raise the SelectionChanged handlers, which give the bit rates,
            // CAN_ID and PageSize their first values.
            SpeedBox.SelectedItem = 250;
            TypeDeviceBox.SelectedIndex = 1;

            //Добавляем COM-порты в выборку
            serialPorts = SerialPort.GetPortNames();

            foreach (string s in serialPorts)
            {
                PortBox.Items.Add(s);
            }

            PortBox.SelectedIndex = 0;

            SecretLog.Text += "Запуск программы!\n";
            SecretLog.ScrollToEnd();
        }

        /// <summary>
        /// Shows the error first, then copies the built-in entries into Devices.
        /// </summary>
        private void GetStandartDevices()
        {
            MessageBox.Show("Ошибка при загрузке файла \'Devices.xml\'");
            SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "Ошибка при загрузке файла 'Devices.xml'\n" });

            foreach (var pair in StandartDevices)
            {
                Devices.Add(pair.Key, new object[] { pair.Value[0], pair.Value[1] });
            }
        }

        private void bytecounter()
        {
            SecretLog.Text += "Расчет кол-ва страниц и байт\n";
            SecretLog.ScrollToEnd();

            bytesCount = arrayBin.Length;
            // Rounds up: 2500 bytes with PageSize 1024 give 2 full pages plus 452 bytes, so 3
            // pages.
            pagesCount = (bytesCount % PageSize) > 0 ?
                bytesCount / PageSize + 1
                : bytesCount / PageSize;
            StatusLbl.Content = $"Готово к загрузке, {pagesCount} страниц(ы) {pagesCount * PageSize} байт(а)";

            SecretLog.Text +=
                $"Размер файла {arrayBin.Length}\n" +
                $"Размер страницы {PageSize}\n" +
                $"Полных страниц {pagesCount} и байт {pagesCount * PageSize}\n";
            SecretLog.ScrollToEnd();

            // The tail of the last page is filled with 0xFF; in the example above, bytes 2500 to
            // 3071, 572 of them. arrayExtendedBin holds the same bytes laid out flat.
            writeBytes = new byte[pagesCount, PageSize];
            arrayExtendedBin = new byte[writeBytes.Length];
            for (int page = 0; page < pagesCount; page++)
            {
                for (int pos = 0; pos < PageSize; pos++)
                {
                    if (((page * PageSize) + pos) < bytesCount)
                    {
                        writeBytes[page, pos] = arrayBin[(page * PageSize) + pos];
                    }
                    else
                    {
                        writeBytes[page, pos] = 0xFF;
                    }
                    arrayExtendedBin[(page * PageSize) + pos] = writeBytes[page, pos];
                }
            }
            ProgressBar.Maximum = pagesCount * PageSize;
            ProgressBar.Value = 0;
        }

        /// <summary>
        /// Starts at 0xFFFFFFFF and feeds the data as 32-bit words in BitConverter byte order, with
        /// no final inversion. The length must be a multiple of 4 or ToUInt32 throws at the tail;
        /// page sizes of 1024 and 2048 meet this, and so does the padded image built from them.
        /// </summary>
        private uint CRC32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < data.Length; i += 4)
            {
                uint val = BitConverter.ToUInt32(data, i);
                crc = CRC32flash(crc, val);
            }
            return crc;
        }

        /// <summary>
        /// XORs the word into the register, then handles four bits per step: the top nibble, crc
        /// &gt;&gt; 28, selects the table entry that is XORed into the register shifted left by 4.
        /// Eight steps cover all 32 bits.
        /// </summary>
        private uint CRC32flash(uint crc, uint data)
        {
            crc = dword(crc);
            data = dword(data);
            crc = crc ^ data;
            for (int i = 0; i < 8; i++) { crc = dword(crc << 4) ^ CRC_TABLE[crc >> 28]; }
            return crc;
        }

        //Приведение значения к 32 битам
        private uint dword(uint value) => value & 0xFFFFFFFF;
    }
}
