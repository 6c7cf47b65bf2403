/*
 * Flashes the firmware image through a serial CAN adapter that takes text commands. Each command
 * is ASCII ending in a carriage return, and a transmitted frame is written as 't', a three-digit
 * hex identifier, a length digit and hex data bytes. RunHacker runs on a worker thread: it opens
 * serialPort, starts ReadHacker on a second thread, configures the adapter, then runs a connect,
 * per-page CRC and data, and final-check exchange. isOpenningPort switches ReadHacker from reading
 * single status bytes during setup to assembling 21-character frames afterwards. The threads share
 * msgAns and isAnswer, and failures write C and close the port.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows;

namespace can_programmer
{
    public partial class MainWindow
    {
        /// <summary>
        /// Depends on portName, bdrHacker, CAN_ID and the page data prepared elsewhere. Exceptions
        /// from opening or using the port fall to the catch at the end, which writes C and closes
        /// the port if it is still open.
        /// </summary>
        private void RunHacker()
        {
            SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "START HACKER\n" });
            try
            {
                // Set before the reader starts, so the first replies are read as one-byte status
                // codes: 0x07 becomes msgAns "7" and a carriage return becomes "13".
                isOpenningPort = true;
                msgAns = "";
                serialPort.PortName = portName;
                serialPort.BaudRate = 57600;
                serialPort.DataBits = 8;
                serialPort.StopBits = StopBits.One;
                serialPort.Parity = Parity.None;
                // ReadByte blocks for up to 60 s; if it times out, ReadHacker's catch logs the
                // error and the reader thread ends.
                serialPort.ReadTimeout = 60000;
                serialPort.WriteTimeout = 2000;

                SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { $"Открываем порт {serialPort.PortName}\n" });
                // If the port cannot be opened, Open throws and control jumps to the catch at the
                // end.
                serialPort.Open();
                hackerReadTh = new Thread(ReadHacker) { IsBackground = true };
                hackerReadTh.Start();
                SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "Успешное открытие порта\n" });

                // bdrHacker is one of S1 to S8 from the speed box. Each setup command waits up to
                // 50 × 10 ms for a status byte: an empty msgAns means no reply within 0.5 s, and 7
                // is the adapter's error byte. Any other reply, such as a carriage return, counts
                // as accepted.
                WriteData(bdrHacker + "\r"); for (int i = 50; i > 0; i--) { Thread.Sleep(10); if (msgAns != "") { break; } }
                if (msgAns == "") { MessageBox.Show("(S) Ошибка подключения к CAN-hacker!" + "\n" + "CAN-hacker не подключен или выбран неверный COM-port"); SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { $"ОШИБКА при отправке [{bdrHacker}]. CAN-hacker не ответил. Нет подключения или выбран неверный COM-port\n" }); WriteData("C\r"); serialPort.Close(); return; } 
                else if (msgAns == "7") { MessageBox.Show("(S) Ошибка подключения к CAN-hacker!" + "\n" + "Возможно порт CAN-шины уже открыт" + "\n" + "Нажмите кнопку 'Старт' еще раз."); SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { $"ОШИБКА при отправке [{bdrHacker}]. CAN-hacker ответил [7]. Порт CAN-hacker уже открыт.\n" }); WriteData("C\r"); serialPort.Close(); return; }

                // The acceptance code and mask are sent in turn, then O opens the bus channel.
                // Each is judged like the baud-rate command, except that no reply and 7 share one
                // branch whose text depends on which one occurred.
                msgAns = ""; WriteData("M201F201F\r"); for (int i = 50; i > 0; i--) { Thread.Sleep(10); if (msgAns != "") { break; } }
                if (msgAns == "7" || msgAns == "") { MessageBox.Show((msgAns == "7" ? "(M) Ошибка подключения к CAN-hacker !" + "\n" + "Неудачная установка кода фильтра" : "(M) Ошибка подключения к CAN-hacker !" + "\n" + "Проверьте соединение с CAN-hacker или выберете другой порт")); SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { (msgAns == "7" ? "ОШИБКА при отправке [M]. CAN-hacker ответил [7]. Порт CAN-hacker уже открыт.\n" : "ОШИБКА при отправке [M]. CAN-hacker не ответил. Нарушено соединение с CAN-hacker или неверный порт\n") }); WriteData("C\r"); serialPort.Close(); return; }

                msgAns = ""; WriteData("m001F001F\r"); for (int i = 50; i > 0; i--) { Thread.Sleep(10); if (msgAns != "") { break; } }
                if (msgAns == "7" || msgAns == "") { MessageBox.Show((msgAns == "7" ? "(m) Ошибка подключения к CAN-hacker !" + "\n" + "Неудачная установка маски фильтра" : "(m) Ошибка подключения к CAN-hacker !" + "\n" + "Проверьте соединение с CAN-hacker или выберете другой порт")); SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { (msgAns == "7" ? "ОШИБКА при отправке [m]. CAN-hacker ответил [7]. Порт CAN-hacker уже открыт.\n" : "ОШИБКА при отправке [m]. CAN-hacker не ответил. Нарушено соединение с CAN-hacker или неверный порт\n") }); WriteData("C\r"); serialPort.Close(); return; }

                msgAns = ""; WriteData("O\r"); for (int i = 50; i > 0; i--) { Thread.Sleep(10); if (msgAns != "") { break; } }
                if (msgAns == "7" || msgAns == "") { MessageBox.Show((msgAns == "7" ? "(О) Ошибка подключения к CAN-hacker !" + "\n" + "Возможно порт CAN-шины уже открыт" + "\n" + "Нажмите кнопку 'Старт' еще раз." : "(О) Ошибка подключения к CAN-hacker !" + "\n" + "Проверьте соединение с CAN-hacker или выберете другой порт")); SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { (msgAns == "7" ? "ОШИБКА при отправке [O]. CAN-hacker ответил [7]. Порт CAN-hacker уже открыт.\n" : "ОШИБКА при отправке [O]. CAN-hacker не ответил. Нарушено соединение с CAN-hacker или неверный порт\n") }); WriteData("C\r"); serialPort.Close(); return; }

                // Leaves setup mode: from now on ReadHacker reacts only to frames starting with
                // 't' and to a 0x07 byte seen between frames.
                isOpenningPort = false;

                Thread.Sleep(200);

                //Отправляем запрос для соединения
                msgAns = "";
                isAnswer = false;
                // The connect request is sent every 100 ms for up to 100 tries, about 10 s. For
                // CAN_ID 0x701 the line is t701101 and a carriage return: identifier 701, length
                // 1, data byte 01.
                for (int i = 100; i > 0; i--)
                {
                    WriteData("t" + CAN_ID.ToString("X3") + @"101" + "\r");
                    StatusLbl.Dispatcher.Invoke(new UpdateStatusCallback(this.UpdateStatus), new object[] { $"Соединение устанавливается... {i}", false });
                    Thread.Sleep(100);
                    if (isAnswer) { break; }
                }

                // Fails on an explicit 02 or when nothing set isAnswer. msgAns is not compared
                // with 01 here, so any other decoded reply counts as connected.
                if (msgAns == "02" || !isAnswer)
                {
                    MessageBox.Show("Ошибка подключения к устройству" + "\n" + "Устройство прислало код '0х02' или не ответило на запрос.");
                    SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { msgAns == "02" ? "ОШИБКА устройство прислало [0х02]\n" : "ОШИБКА устройство не ответило на запрос\n" });
                    WriteData("C\r");
                    serialPort.Close();
                    return;
                }
                else
                {

                    msgAns = "";
                    isAnswer = false;
                    StatusLbl.Dispatcher.Invoke(new UpdateStatusCallback(this.UpdateStatus), new object[] { "Устройство подключено", false });
                    SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "Устройство подключено\n" });

                    byte[] arrayPage = new byte[PageSize];
                    string msg = "";
                    for (int i = 0; i < pagesCount; i++)
                    {
                        // CRC frame: length 8, command 02, the page number as two hex digits, the
                        // four CRC bytes in BitConverter order, then 00 twice because byteCRC has
                        // only four bytes. For page 5 of device 0x701 the line starts t70180205.
                        // Convert.ToByte throws OverflowException past page 255, which lands in
                        // the outer catch.
                        msg = "t" + CAN_ID.ToString("X3") + @"802" + Convert.ToByte(i).ToString("X2");
                        for (int k = 0; k < PageSize; k++) { arrayPage[k] = writeBytes[i, k]; }
                        byte[] byteCRC = BitConverter.GetBytes(CRC32(arrayPage));

                        for (int k = 0; k < 6; k++)
                        {
                            if (byteCRC.Length > k) { msg += byteCRC[k].ToString("X2"); } else { msg += "00"; }
                        }

                        msg += "\r";

                        WriteData(msg);

                        // The CRC frame gets no acknowledgement wait; after 5 ms, only an adapter
                        // error byte 7 ends the run.
                        Thread.Sleep(5);
                        if (msgAns == "7")
                        {
                            MessageBox.Show("Ошибка!\nНеудачная отправка CRC32.");
                            SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "Ошибка!\nНеудачная отправка CRC32.\n" });
                            WriteData("C\r");
                            serialPort.Close();
                            return;
                        }


                        for (int j = 0; j < (PageSize / 8); j++)
                        {
                            // Each data line is t, the identifier, length 8 and 16 hex digits for
                            // page bytes j*8 to j*8+7. Progress advances by one for each byte.
                            msg = "t" + CAN_ID.ToString("X3") + @"8";

                            for (int k = 0; k < 8; k++)
                            {
                                msg += writeBytes[i, j * 8 + k].ToString("X2");
                                StatusLbl.Dispatcher.Invoke(new UpdateStatusCallback(this.UpdateStatus), new object[] { $"Загрузка страницы № {i} ({j * 8 + k + 1} из {PageSize} байт(ов))", true });
                            }
                            msg += "\r";

                            WriteData(msg);

                            Thread.Sleep(5);
                            if (msgAns == "7")
                            {
                                MessageBox.Show("Ошибка!\nНеудачная отправка посылки с прошивкой.");
                                SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "Ошибка!\nНеудачная отправка посылки с прошивкой.\n" });
                                WriteData("C\r");
                                serialPort.Close();
                                return;
                            }

                            // Up to 100 one-millisecond sleeps wait for isAnswer. A reply of 02 or
                            // 03, or no reply at all, ends the run.
                            for (int k = 0; k < 100; k++)
                            {
                                Thread.Sleep(1);
                                if (isAnswer) { break; }
                            }

                            if (msgAns == "02" || msgAns == "03" || !isAnswer)
                            {
                                MessageBox.Show(!isAnswer ? "Ошибка! Нет ответа после получения страницы прошивки" : msgAns == "02" ? "Ошибка! Не совпадает код CRC [err 0x02]" : "Ошибка! Переполнение памяти устройства [err 0x03]");
                                SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { $"Ошибка!\nКонтроллер ответил? [{isAnswer}]. Ответ = [{msgAns}]\n02 - ошибка CRC; 03 - ошибка переполнения памяти\n" });
                                WriteData("C\r");
                                serialPort.Close();
                                return;
                            }
                            // Cleared after each frame, so the next wait needs a new reply.
                            isAnswer = false;
                            msgAns = "";
                        }
                        // After the last frame the page confirmation is awaited the same way.
                        // isAnswer was cleared after the last data acknowledgement, so only a new
                        // reply passes.
                        msgAns = "";
                        for (int c = 0; c < 100; c++)
                        {
                            Thread.Sleep(1);
                            if (isAnswer) { break; }
                        }

                        if (msgAns == "02" || msgAns == "03" || !isAnswer)
                        {
                            MessageBox.Show(!isAnswer ? "Ошибка! Нет ответа после получения страницы прошивки" : msgAns == "02" ? "Ошибка! Не совпадает код CRC [err 0x02]" : "Ошибка! Переполнение памяти устройства [err 0x03]");
                            SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { $"Ошибка!\nКонтроллер ответил? [{isAnswer}]. Ответ = [{msgAns}]\n02 - ошибка CRC; 03 - ошибка переполнения памяти\n" });
                            WriteData("C\r");
                            serialPort.Close();
                            return;
                        }

                        SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { $"Страница №{i} успешно загружена\n" });
                        isAnswer = false;
                        msgAns = "";
                    }

                    //Посылаем запрос на запись всех страниц и определение корректности всего файла после записи
                    WriteData("t" + CAN_ID.ToString("X3") + @"103" + "\r"); Thread.Sleep(5);
                    // The device's reply is waited for over the next 0.5 s. The bus channel is
                    // closed after it.
                    for (int i = 50; i > 0; i--){ if (isAnswer) { break; } Thread.Sleep(10); }

                    // The final command is t, the identifier, 1 and 03. Only 02 or silence fail
                    // here, because ReadHacker decodes only codes 01 to 03 and so never reports 04
                    // on this path.
                    if (msgAns == "02" || !isAnswer)
                    {
                        MessageBox.Show("Обновление завершено с ошибкой" + "\n" + "Отсутствует подтверждение с устройства.");
                        SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { $"Ошибка!\nОтсутствует подтверждение с устройства? [{isAnswer}]. Ответ = [{msgAns}]\n" });
                        WriteData("C\r");
                        serialPort.Close();
                        return;
                    }
                    else
                    {
                        // Success: C is written to the adapter and the port is closed 50 ms later
                        // if still open.
                        isAnswer = false;
                        WriteData("C\r");
                        Thread.Sleep(50);
                        if (serialPort.IsOpen) { SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "Закрываем порт.\n" }); serialPort.Close(); }
                        StatusLbl.Dispatcher.Invoke(new UpdateStatusCallback(this.UpdateStatus), new object[] { "Загрузка завершена", false });
                        SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "HACKER FINISHED.\n" });
                    }
                }
            }
            catch 
            {
                // Reached on any exception in the run, including a failed Open or a page number
                // overflow.
                SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "Ошибка открытия порта или соединение нарушено\n" });
                MessageBox.Show("Ошибка!\nCOM-порт '" + portName + "' занят другим приложением или нарушено соединение.");
                if (serialPort.IsOpen) { WriteData("C\r"); serialPort.Close(); }
            }

        }

        /// <summary>
        /// Logs the text, then writes msg as it is; callers add the carriage return. Any write
        /// exception, including a timeout after the 2 s WriteTimeout, is logged and swallowed, so
        /// the caller carries on to its reply wait.
        /// </summary>
        public void WriteData(string msg)
        {
            try
            {
                SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { $"Отправка: {msg}\n" });
                serialPort.Write(msg);
            }
            catch (Exception ex)
            {
                SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { $"Ошибка при отправке {ex.Message}\n" });
            }

        }

        /// <summary>
        /// Runs on hackerReadTh until the port is found closed or a read throws. Outside setup it
        /// collects one frame at a time into arrBytes. A frame must begin with 't' and continue
        /// with 1, 0, 0, identifier 100, and bytes are kept until 21 have been read, then decoded.
        /// </summary>
        private void ReadHacker()
        {
            // 21 bytes hold exactly one 8-byte standard frame: 't', three identifier digits, one
            // length digit and 16 data digits. The trailing carriage return is not stored; it is
            // read next on its own, matches nothing and leaves index at 0, so it is ignored.
            byte[] arrBytes = new byte[21];
            bool bAnswer = false;
            int index = 0;

            try
            {
                while (true)
                {
                    if (serialPort.IsOpen)
                    {
                        index = 0;
                        bAnswer = false;
                        do
                        {
                            byte data = (byte)serialPort.ReadByte();

                            // In setup mode the do-while runs once per byte, since bAnswer stays
                            // false.
                            if (isOpenningPort)
                            {
                                SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { $"чтение одиночного ответа: {data}\n" });
                                if (data == 0x07) { msgAns = "7"; }
                                else if (data == 0x0D) { msgAns = "13"; }
                            }
                            else
                            {
                                if (bAnswer == true)
                                {
                                    // A wrong identifier digit still stores the byte but ends
                                    // collection; with index at most 4, the frame is then dropped
                                    // by the index > 5 check.
                                    if ((index == 1 && data != '1') || (index == 2 && data != '0') || (index == 3 && data != '0'))
                                    { bAnswer = false; }
                                    arrBytes[index] = data;
                                    index++;
                                }

                                // Placed after the collecting block, so the 't' that opens a frame
                                // is stored once and collection starts with the next byte.
                                if ((bAnswer == false) && (data == 't') && (index == 0))
                                {
                                    bAnswer = true;
                                    arrBytes[index] = data;
                                    index++;
                                }
                                
                                // 0x07 counts as an adapter error only between frames; inside a
                                // frame it is just data.
                                if ((bAnswer == false) && (data == 0x07) && (index == 0))
                                {
                                    msgAns = "7";
                                    bAnswer = false;
                                }

                                if (bAnswer == true)
                                {
                                    if (index == 21) { bAnswer = false; break; }
                                }
                            }

                        }
                        while (bAnswer == true);

                        if (!isOpenningPort)
                        {
                            // Only a finished 21-byte frame gets past this test, since a rejected
                            // one holds at most four bytes.
                            if (index > 5)
                            {
                                // UTF8 decoding turns the ASCII frame into text for the log and
                                // the Contains tests.
                                string msg = Encoding.UTF8.GetString(arrBytes);

                                string bytesText = "";
                                foreach (byte b in arrBytes) { bytesText += $"{b} "; }
                                // Index 6 is the second hex digit of the first data byte, so t1008
                                // followed by 02 and zeros gives code 02. The Contains tests match
                                // only the all-zero form, while the index tests accept any frame
                                // from identifier 100 with that digit.
                                SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { $"Получено: '{msg}'\n{bytesText}\n" });

                                //01
                                if (msg.Contains("t10080100000000000000") || ((arrBytes[0] == 't') && (arrBytes[1] == '1') && (arrBytes[2] == '0') && (arrBytes[3] == '0') && (arrBytes[6] == '1')))
                                {
                                    isAnswer = true;
                                    msgAns = "01";
                                }
                                //02
                                else if (msg.Contains("t10080200000000000000") || ((arrBytes[0] == 't') && (arrBytes[1] == '1') && (arrBytes[2] == '0') && (arrBytes[3] == '0') && (arrBytes[6] == '2')))
                                {
                                    isAnswer = true;
                                    msgAns = "02";
                                }
                                //03
                                else if (msg.Contains("t10080300000000000000") || ((arrBytes[0] == 't') && (arrBytes[1] == '1') && (arrBytes[2] == '0') && (arrBytes[3] == '0') && (arrBytes[6] == '3')))
                                {
                                    isAnswer = true;
                                    msgAns = "03";
                                }
                            }
                        }
                    }
                    else { break; }
                }
            }
            catch (Exception ex)
            {
                // The reader ends here on any read exception; each run of RunHacker starts a new
                // reader thread.
                SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { $"Read ERROR {ex.Message}\n" });
            }
        }
    }
}
