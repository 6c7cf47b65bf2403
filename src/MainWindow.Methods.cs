/*
 * Handles the window's controls and shared helpers. The selection handlers store the chosen
 * device's CAN_ID and PageSize, the bit-rate codes for both interfaces and the COM port. Loading a
 * file reads it into arrayBin and calls bytecounter to split it into pages. StartBtn_Click reloads
 * the file from filePath and starts RunFox or RunHacker on a background thread, depending on the
 * interface box. Worker threads reach the window only through UpdateLog and UpdateStatus via
 * Dispatcher.Invoke, and OnTimedEvent marks timeouts for RunFox.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace can_programmer
{
    public partial class MainWindow
    {
        /// <summary>
        /// Delegate types for Dispatcher.Invoke, which the worker threads use to reach the window's
        /// controls.
        /// </summary>
        public delegate void UpdateLogCallback(string message);
        public delegate void UpdateStatusCallback(string message, bool progress);

        //Взаимодействие с визуальными элементами
        private void TypeDeviceBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Each device entry holds the identifier string at index 0 and the page size at index
            // 1. Convert.ToInt32 with base 16 accepts the 0x prefix, so "0x701" gives 1793.
            CAN_ID = Convert.ToInt32(Devices[TypeDeviceBox.SelectedItem.ToString()][0], 16); //Из строки в 16ричное
            PageSize = Devices[TypeDeviceBox.SelectedItem.ToString()][1];

            SecretLog.Text += $"Выбрано устройство {TypeDeviceBox.SelectedItem}\nPageSize = {PageSize}\nCAN_ID = {CAN_ID}\n";
            SecretLog.ScrollToEnd();

            // A new page size changes the page split, so a loaded file is counted again.
            if (isLoadedFile) { bytecounter(); }
        }

        private void SpeedBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Maps kbit/s to the library's rate index, 7 for 20 down to 0 for 1000, and to the
            // adapter's S1 to S8. An unlisted speed falls back to the 250 setting; for example,
            // 500 yields 2 and S6.
            int speed = Convert.ToInt32(SpeedBox.SelectedItem);
            bdrFox = 0;
            bdrHacker = "S8";
            switch (speed)
            {
                case 20: bdrFox = 7; bdrHacker = "S1"; break;
                case 50: bdrFox = 6; bdrHacker = "S2"; break;
                case 100: bdrFox = 5; bdrHacker = "S3"; break;
                case 125: bdrFox = 4; bdrHacker = "S4"; break;
                case 250: bdrFox = 3; bdrHacker = "S5"; break;
                case 500: bdrFox = 2; bdrHacker = "S6"; break;
                case 800: bdrFox = 1; bdrHacker = "S7"; break;
                case 1000: bdrFox = 0; bdrHacker = "S8"; break;
                default: bdrFox = 3; bdrHacker = "S5"; break;
            }

            SecretLog.Text += $"Выбрана скорость {SpeedBox.SelectedItem}\nbdrFox = {bdrFox}\nbdrHacker = {bdrHacker}\n";
            SecretLog.ScrollToEnd();
        }

        private void PortBox_SelectionChanged(object sender, SelectionChangedEventArgs e) { portName = PortBox.Text; }

        /// <summary>
        /// The list is rebuilt each time it opens, so ports that appeared since start-up are shown.
        /// </summary>
        private void PortBox_DropDownOpened(object sender, EventArgs e)
        {
            //Запоминаем выбранный COM-порт, будем обновлять список доступных COM-портов полностью, а выбранный вернём после обновления
            var selectedCom = PortBox.SelectedItem;

            //Обновили список доступных портов
            PortBox.Items.Clear();

            //Дополнительно, обновляем список всех COM-портов и обновляем список, на случай если появились новые устройства
            serialPorts = SerialPort.GetPortNames();
            foreach (string s in serialPorts) { PortBox.Items.Add(s); }

            //Возвращаем выбранный COM-порт в выбор
            PortBox.SelectedItem = selectedCom;
        }

        private void HardwareBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (HardwareBox.SelectedItem.ToString() == "CAN-fox")
            {
                SecretLog.Text += "Выбран CAN-fox\n";
                SecretLog.ScrollToEnd();
                // The COM port box applies only to the serial adapter.
                PortBox.IsEnabled = false;
            }
            else if (HardwareBox.SelectedItem.ToString() == "CAN-hacker")
            {
                SecretLog.Text += "Выбран CAN-hacker\n";
                SecretLog.ScrollToEnd();
                PortBox.IsEnabled = true;
            }
        }

        private void FileBtn_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFile = new OpenFileDialog { Filter = "Файлы прошивки (*.bin)|*.bin" };

            // ShowDialog returns bool?, so comparing with true also handles a cancelled dialog.
            if (openFile.ShowDialog() == true)
            {
                using (FileStream file = File.OpenRead(openFile.FileName))
                {
                    SecretLog.Text += "Открыт файл " + openFile.FileName + "\n";
                    SecretLog.ScrollToEnd();
                    arrayBin = new byte[file.Length];
                    file.Read(arrayBin, 0, arrayBin.Length);
                }
                isLoadedFile = true;
                StartBtn.IsEnabled = true;
                FileLbl.Content = "Выбрано: " + openFile.FileName.Split('\\').Last();
                filePath = openFile.FileName;
                // Pages are recomputed right away, so the status line shows the page and byte
                // count.
                bytecounter();
            }
        }

        private void StartBtn_Click(object sender, RoutedEventArgs e)
        {
            // A click while a run is still going is ignored.
            if ((foxTh != null && foxTh.IsAlive) || (hackerTh != null && hackerTh.IsAlive)) { return; }
            try
            {
                // The file is read again on each start, so the image sent is whatever is at
                // filePath now. A missing or unreadable file stops the start before any thread
                // runs.
                using (FileStream file = File.OpenRead(filePath))
                {
                    SecretLog.Text += "Открыт файл " + filePath + "\n";
                    SecretLog.ScrollToEnd();
                    arrayBin = new byte[file.Length];
                    file.Read(arrayBin, 0, arrayBin.Length);
                }
                isLoadedFile = true;
                StartBtn.IsEnabled = true;
                FileLbl.Content = "Выбрано: " + filePath.Split('\\').Last();
                bytecounter();
            }
            catch (Exception ex)
            {
                Console.WriteLine("ОШИБКА " + ex.Message);
                MessageBox.Show("Ошибка. Файл " + filePath +" не найден");
                return;
            }

            ProgressBar.Value = 0;
            ProgressBar.Visibility = Visibility.Visible;
            StatusLbl.Content = "Запуск...";

            SecretLog.Text += $"Нажата кнопка 'Старт' {HardwareBox.SelectedItem}\n";
            SecretLog.ScrollToEnd();

            // Flashing runs on a background worker thread so the UI stays responsive. The Start
            // button stays enabled, but a second click does nothing until the run ends.
            if (HardwareBox.SelectedItem.ToString() == "CAN-fox") { foxTh = new Thread(RunFox) { IsBackground = true }; foxTh.Start(); }
            else if (HardwareBox.SelectedItem.ToString() == "CAN-hacker")
            {
                portName = PortBox.Text;
                SecretLog.Text += $"Порт {portName}\n";
                SecretLog.ScrollToEnd();
                hackerTh = new Thread(RunHacker) { IsBackground = true }; hackerTh.Start();
            }
        }

        /// <summary>
        /// Raised by aTimer on a thread-pool thread; it only sets the static isTimeout that RunFox
        /// polls.
        /// </summary>
        private static void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            isTimeout = true;
            Console.WriteLine("TIMEOUT");
        }

        private void UpdateStatus(string message, bool progress)
        {
            StatusLbl.Content = message;
            // Adds one per call. ProgressBar.Maximum is pagesCount*PageSize, which matches one
            // call per image byte.
            if (progress) ProgressBar.Value += 1;
        }

        private void UpdateLog(string message)
        {
            SecretLog.AppendText(message);
            SecretLog.ScrollToEnd();
        }

        private void SecretBtn_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Showing the log doubles the height and allows resizing; hiding it restores the fixed
            // 480 × 176 size.
            showSecretLog = !showSecretLog;

            if (showSecretLog)
            {
                window.Height *= 2;
                window.ResizeMode = System.Windows.ResizeMode.CanResize;
            }
            else
            {
                window.ResizeMode = System.Windows.ResizeMode.NoResize;
                window.Width = 480;
                window.Height = 176;
            }
        }

        /// <summary>
        /// Shuts down the whole application. The worker threads are background threads, so they
        /// do not keep the process alive.
        /// </summary>
        private void window_Closing(object sender, System.ComponentModel.CancelEventArgs e) { Application.Current.Shutdown(); }

        /// <summary>
        /// The same reload as in StartBtn_Click, without starting a transfer.
        /// </summary>
        private void refresh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (FileStream file = File.OpenRead(filePath))
                {
                    SecretLog.Text += "Открыт файл " + filePath + "\n";
                    SecretLog.ScrollToEnd();
                    arrayBin = new byte[file.Length];
                    file.Read(arrayBin, 0, arrayBin.Length);
                }
                isLoadedFile = true;
                StartBtn.IsEnabled = true;
                FileLbl.Content = "Выбрано: " + filePath.Split('\\').Last();
                bytecounter();
            }
            catch (Exception ex)
            {
                Console.WriteLine("ОШИБКА " + ex.Message);
                MessageBox.Show("Ошибка. Файл " + filePath + " не найден");
            }
        }
    }
}
