/*
 * Flashes the firmware image through the native CAN library. RunFox runs on a worker thread: it
 * opens and configures the interface, starts ReadFox on a second thread, then drives a request and
 * acknowledge exchange with the device. The two threads share isAnswer, isAnswerPage and msgAns;
 * ReadFox sets them from frames on identifier 0x0100, and RunFox polls them, clearing them before
 * each wait. Waits use either sleep loops or a one-second timer whose handler sets isTimeout. The
 * exchange is a connect request (0x01), then for each page a CRC frame (0x02) and PageSize/8 data
 * frames, then a whole-image check (0x03).
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Windows;

namespace can_programmer
{
    public partial class MainWindow
    {
        /// <summary>
        /// Expects writeBytes, pagesCount, arrayExtendedBin, PageSize, CAN_ID and bdrFox to be set
        /// beforehand, as bytecounter and the selection handlers do. Each return statement below is
        /// preceded by CanClose(handle), whether the run failed or succeeded.
        /// </summary>
        private void RunFox()
        {
            //Таймер для ожидания подтверждения загрузки пакетов
            aTimer = new System.Timers.Timer();
            // With AutoReset false the timer fires once per Start, so each wait below restarts it,
            // and a reply must arrive within 1000 ms of the frame just sent.
            aTimer.Interval = 1000;
            aTimer.AutoReset = false;
            // Hook up the Elapsed event for the timer. 
            aTimer.Elapsed += OnTimedEvent;

            // These fields persist between runs, so they are cleared before anything can wait on
            // them.
            isAnswer = false;
            isTimeout = false;

            SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "START FOX\n" });

            int l_netnumber = 105;
            int l_txtimeout = -1;
            int l_rxtimeout = -1;
            string c_Applicationname = "CANProgrammer";
            string c_ReceiverEvent = "RE";
            string c_ErrorEvent = "EE";

            // Used with CanIdAdd(0x0100) below to set up reception; ReadFox also ignores any frame
            // whose identifier is not 0x0100.
            T_FILTER_MODE t_mode = T_FILTER_MODE.filterMode_standard;

            //Открываем CAN-fox
            // Variante mit Events
            if (CanOpen(l_netnumber,
                    0,
                    0,
                    l_txtimeout,
                    l_rxtimeout,
                    c_Applicationname,
                    c_ReceiverEvent,
                    c_ErrorEvent,
                    out handle) != 0)
            {
                // The setup steps run in a fixed order: open, baud rate, LED, ownership check,
                // filter mode, receive identifier. The first non-zero status shows a lettered
                // error, logs it and ends the run, so later steps never touch a partly configured
                // handle.
                SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "Ошибка CanOpen\n" });
                MessageBox.Show("Ошибка (О)\nНеудалось подключиться к CAN-fox\nОборудование может быть занято другой программой");
                CanClose(handle);
                return;
            }

            //Устанавливаем CAN скорость
            if (CanSetBaudrate(handle, bdrFox) != 0)
            {
                MessageBox.Show("Ошибка (B)\nНеудалось подключиться к CAN-fox\nОборудование может быть занято другой программой");
                SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "Ошибка CanSetBaudrate\n" });
                CanClose(handle);
                return;
            }

            //Задаём режим светодиода
            if (CanBlinkLED(handle, 0, 0, 0) != 0)
            {
                MessageBox.Show("Ошибка (L)\nНеудалось подключиться к CAN-fox\nОборудование может быть занято другой программой");
                SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "Ошибка CanBlinkLED\n" });
                CanClose(handle);
                return;
            }

            //Проверяем занят ли Fox другой программой
            if (CanIsNetOwner(handle) != 0)
            {
                // CanIsNetOwner must return 0 here; any other value is reported as the hardware
                // being held by another program.
                MessageBox.Show("Ошибка (N)\nНеудалось подключиться к CAN-fox\nОборудование занято другой программой");
                SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "Ошибка CanIsNetOwner\n" });
                CanClose(handle);
                return;
            }

            // Setzt Filter-Mode
            if (CanSetFilterMode(handle, t_mode) != 0)
            {
                MessageBox.Show("Ошибка (F)\nНеудалось подключиться к CAN-fox\nОборудование может быть занято другой программой");
                SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "Ошибка CanSetFilterMode\n" });
                CanClose(handle);
                return;
            }

            // Fügt Identifier zur Receive-FIFO hinzu
            if (CanIdAdd(handle, 0x0100) != 0)
            {
                MessageBox.Show("Ошибка (I)\nНеудалось подключиться к CAN-fox\nОборудование может быть занято другой программой");
                SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "Ошибка CanIdAdd\n" });
                CanClose(handle);
                return;
            }

            //Запускаем поток чтения
            foxReadTh = new Thread(ReadFox) { IsBackground = true };
            // The reader starts only after the handle is fully configured, because ReadFox calls
            // CanRead on the same handle in a loop. As a background thread it does not keep the
            // process alive, and it ends when CanRead returns non-zero or after an error reply.
            foxReadTh.Start();

            // Passed by reference to every CanSend call below with the value 1.
            int l_len = 1; 
            CMSG canmsg = new CMSG();

            //Отправляем запрос для соединения
            canmsg.l_id = CAN_ID;
            canmsg.by_len = 8;
            canmsg.by_extended = 0;
            canmsg.by_remote = 0;
            canmsg.aby_data = new byte[8];
            // The connect request carries a single data byte, so by_len drops back to 1 after the
            // 8-byte buffer is allocated; it is raised to 8 again before the page frames.
            canmsg.by_len = 1;

            isAnswer = false;
            isTimeout = false;
            // Попытки подключиться к загрузчику в течение 10 секунд
            for (int i = 1000; i > 0; i--)
            {
                // The loop ticks every 10 ms for up to 1000 ticks, about 10 s. On every tenth
                // tick, that is every 100 ms, it resends 0x01 and shows i/10 as a countdown from
                // 100 down to 1; isAnswer from the reader ends it early.
                if ((i % 10) == 0)
                {
                    canmsg.aby_data[0] = 0x01;
                    // A send failure closes the handle and returns without a message.
                    if (CanSend(handle, ref canmsg, ref l_len) != 0) { CanClose(handle); return; }
                    StatusLbl.Dispatcher.Invoke(new UpdateStatusCallback(this.UpdateStatus), new object[] { $"Соединение устанавливается... {i / 10}", false });
                }
                Thread.Sleep(10);
                if (isAnswer) { break; }
            }

            // No isAnswer here means ten seconds passed without any frame on 0x0100. A reply whose
            // code is not 01 is rejected as well.
            if (!isAnswer)
            {
                MessageBox.Show("Ошибка!\nНет соединения с устройством");
                SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "ОШИБКА устройсто не ответило на запрос о подключении\n" });
                CanClose(handle);
                return;
            }
            else if (msgAns != "01")
            {
                MessageBox.Show("Ошибка!\nНеверный ответ от устройства");
                SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { $"ОШИБКА устройство ответило {msgAns}\n" });
                CanClose(handle);
                return;
            }
            else
            {
                // Если ответ получен, выполняем дальнейшие действия
                Thread.Sleep(100);
                // After a 100 ms pause all shared reply state is cleared, so the first page's CRC
                // acknowledgement is judged on its own.
                msgAns = "";
                isAnswer = false;
                isTimeout = false;
                isAnswerPage = false;
                StatusLbl.Dispatcher.Invoke(new UpdateStatusCallback(this.UpdateStatus), new object[] { "Устройство подключено", false });
                // Кэшируем переменные перед циклом
                canmsg.by_len = 8;
                // Reused for every page: row i of writeBytes is copied in, so CRC32 covers exactly
                // PageSize bytes, 0xFF padding included.
                byte[] arrayPage = new byte[PageSize];
                byte[] byteCRC;
                // команда 0х02 - отправка CRC страницы для очистки
                for (int i = 0; i < pagesCount; i++)
                {
                    // CRC frame layout: byte 0 is command 0x02, byte 1 the page number, bytes 2 to
                    // 5 the page CRC in BitConverter byte order. For page 3 with CRC 0x12345678 on
                    // a little-endian machine the data starts 02 03 78 56 34 12. Convert.ToByte
                    // throws OverflowException once i exceeds 255.
                    canmsg.aby_data[0] = 0x02; //команда для устройства
                    canmsg.aby_data[1] = Convert.ToByte(i); //Номер страницы
                    for (int k = 0; k < PageSize; k++) { arrayPage[k] = writeBytes[i, k]; }
                    byteCRC = BitConverter.GetBytes(CRC32(arrayPage));
                    for (int k = 0; k < byteCRC.Length; k++) { canmsg.aby_data[k + 2] = byteCRC[k]; } //CRC 4 байта

                    if (CanSend(handle, ref canmsg, ref l_len) != 0)
                    {
                        MessageBox.Show("Ошибка!\nНеудачная отправка сообщения");
                        SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "ОШИБКА неудачная отправка CRC в CAN-fox\n" });
                        CanClose(handle);
                        return;
                    }

                    //Ждем подтверждения
                    aTimer.Start();
                    // Busy-waits until ReadFox sets isAnswer or the timer sets isTimeout after
                    // 1000 ms. The timer is stopped afterwards so it can be started again for the
                    // next wait.
                    do { }
                    while (!isAnswer && !isTimeout);
                    aTimer.Stop();

                    // Codes 02 and 03 end the run; any other reply, normally 01, lets the page
                    // data follow.
                    if (!isAnswer)
                    {
                        MessageBox.Show("Ошибка\nНет ответа после отправки CRC");
                        SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { $"ОШИБКА Нет ответа после отправки пакета {isAnswer}\n" });
                        CanClose(handle);
                        return;
                    }
                    else if (msgAns == "02")
                    {
                        MessageBox.Show("Ошибка. Неудачная передача пакета c CRC [err 0x02]");
                        SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "Ошибка. Неудачная передача пакета [err 0x02]\n" });
                        CanClose(handle);
                        return;
                    }
                    else if (msgAns == "03")
                    {
                        MessageBox.Show("Ошибка. Память устройства переполнена [err 0x03]");
                        SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "Ошибка. Память устройства переполнена [err 0x03]\n" });
                        CanClose(handle);
                        return;
                    }
                    else
                    {
                        // Cleared before the data frames so that the CRC acknowledgement cannot
                        // pass as the first data acknowledgement.
                        msgAns = "";
                        isAnswer = false;
                        isTimeout = false;
                        isAnswerPage = false;
                        //Отправляем страницу
                        for (int j = 0; j < (PageSize / 8); j++)
                        {
                            // Each frame carries 8 consecutive page bytes starting at j*8;
                            // PageSize 1024 gives 128 frames and 2048 gives 256. The status update
                            // runs once per byte and advances the progress bar by one each time,
                            // so across all pages it reaches pagesCount*PageSize, the bar's
                            // Maximum.
                            for (int k = 0; k < 8; k++)
                            {
                                canmsg.aby_data[k] = writeBytes[i, j * 8 + k];
                                StatusLbl.Dispatcher.Invoke(new UpdateStatusCallback(this.UpdateStatus), new object[] { $"Загрузка страницы № {i} ({j * 8 + k + 1} из {PageSize} байт(ов))", true });
                            }

                            if (CanSend(handle, ref canmsg, ref l_len) != 0)
                            {
                                MessageBox.Show("Ошибка!\nНеудачная отправка пакета сообщений");
                                CanClose(handle);
                                return;
                            }

                            //Ждем подтверждения
                            aTimer.Start();
                            do { }
                            while (!isAnswer && !isTimeout);
                            aTimer.Stop();

                            if (!isAnswer)
                            {
                                MessageBox.Show("Ошибка\nНет ответа после отправки пакета");
                                SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { $"ОШИБКА Нет ответа после отправки пакета {isAnswer}\n" });
                                CanClose(handle);
                                return;
                            }

                            // ReadFox returns right after storing 02 or 03, so its thread has
                            // already ended by the time these branches close the handle.
                            if (msgAns == "02")
                            {
                                MessageBox.Show("Ошибка. Неудачная передача пакета [err 0x02]");
                                SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "Ошибка. Неудачная передача пакета [err 0x02]\n" });
                                CanClose(handle);
                                return;
                            }
                            else if (msgAns == "03")
                            {
                                MessageBox.Show("Ошибка. Память устройства переполнена [err 0x03]");
                                SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "Ошибка. Память устройства переполнена [err 0x03]\n" });
                                CanClose(handle);
                                return;
                            }
                            else
                            {
                                // isAnswer stays true after the last frame's acknowledgement.
                                // ReadFox sets isAnswerPage only when a frame arrives while
                                // isAnswer is already true, so the next reply, the page
                                // confirmation, is the one that sets it. For earlier frames
                                // isAnswer is cleared so that each wait needs a new
                                // acknowledgement.
                                if (j != ((PageSize / 8) - 1)) { isAnswer = false; }
                            }
                            // msgAns and isTimeout are reset after every frame, but isAnswerPage
                            // is left alone here.
                            msgAns = "";
                            isTimeout = false;
                        }
                        //Ждем подтверждения загрузки страницы
                        aTimer.Start();
                        // Waits for the page confirmation. The loop leaves as soon as both flags
                        // are set, or once the one-second timer sets isTimeout.
                        do
                        {
                            if (isAnswer && isAnswerPage) { break; }
                        }
                        while (!isTimeout);
                        aTimer.Stop();

                        // isAnswerPage alone decides whether a confirmation came; its code is then
                        // checked, and 02 here means the device's page CRC did not match.
                        if (!isAnswerPage)
                        {
                            MessageBox.Show("Ошибка\nНет ответа после отправки страницы");
                            SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { $"ОШИБКА Нет ответа после отправки страницы {isAnswer}\n" });
                            CanClose(handle);
                            return;
                        }
                        else if (msgAns == "02")
                        {
                            MessageBox.Show("Ошибка. CRC страницы не совпадает [err 0x02]");
                            SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "Ошибка. CRC страницы не совпадает [err 0x02]\n" });
                            CanClose(handle);
                            return;
                        }
                        else if (msgAns == "03")
                        {
                            MessageBox.Show("Ошибка. Память устройства переполнена [err 0x03]");
                            SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "Ошибка. Память устройства переполнена [err 0x03]\n" });
                            CanClose(handle);
                            return;
                        }
                        else
                        {
                            // Full reset before the next page's CRC frame.
                            msgAns = "";
                            isAnswer = false;
                            isTimeout = false;
                            isAnswerPage = false;
                        }
                    }
                }

                // Отправка запроса на запись всех страниц и определение корректности всего файла после записи
                aTimer.Dispose();
                // The final frame reuses canmsg with by_len still 8. Byte 0 is command 0x03 and
                // bytes 2 to 5 hold the CRC of the whole padded image, arrayExtendedBin, whose
                // length is pagesCount*PageSize. The timer is disposed just before this, so the
                // wait below is a sleep loop.
                canmsg.aby_data[0] = 0x03;
                byteCRC = BitConverter.GetBytes(CRC32(arrayExtendedBin));

                for (int k = 0; k < byteCRC.Length; k++) { canmsg.aby_data[k + 2] = byteCRC[k]; } //CRC 4 байта

                if (CanSend(handle, ref canmsg, ref l_len) != 0)
                {
                    MessageBox.Show("Ошибка!\nНеудачная отправка пакета");
                    SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "Ошибка при отправке в CAN-fox\n" });
                    CanClose(handle);
                    return;
                }

                /*Ждем подтверждения*/
                for (int i = 50; i > 0; i--)
                {
                    // Up to 50 sleeps of 10 ms, about half a second, for the final reply.
                    Thread.Sleep(10);
                    if (isAnswer) { break; }
                }

                // Code 04 can only appear at this stage. ReadFox maps data byte 4 to it and, as
                // with 02 and 03, stops reading after storing it.
                if (!isAnswer)
                {
                    MessageBox.Show("Обновление завершено с ошибкой\nОтсутствует подтверждение с устройства.");
                    SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "ОШИБКА нет ответа об успешном обновлении\n" });
                    CanClose(handle);
                    return;
                }
                else if (msgAns == "02")
                {
                    MessageBox.Show("Ошибка. [err 0x02]");
                    SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "Ошибка. CRC страницы не совпадает [err 0x02]\n" });
                    CanClose(handle);
                    return;
                }
                else if (msgAns == "03")
                {
                    MessageBox.Show("Ошибка. Память устройства переполнена [err 0x03]");
                    SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "Ошибка. Память устройства переполнена [err 0x03]\n" });
                    CanClose(handle);
                    return;
                }
                else if (msgAns == "04")
                {
                    MessageBox.Show("Ошибка. CRC файла не совпадает [err 0x04]");
                    SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { "Ошибка. CRC файла не совпадает [err 0x04]\n" });
                    CanClose(handle);
                    return;
                }
                else
                {
                    // Success path: the reply state is cleared for a later run, and the handle is
                    // closed 5 ms later.
                    msgAns = "";
                    isAnswer = false;
                    isTimeout = false;
                    Thread.Sleep(5);
                    CanClose(handle);
                    StatusLbl.Dispatcher.Invoke(new UpdateStatusCallback(this.UpdateStatus), new object[] { "Загрузка завершена", false });
                }
            }
        }


        /// <summary>
        /// Runs on foxReadTh and loops over CanRead until it returns non-zero. Frames on 0x0100 set
        /// isAnswer, and also set isAnswerPage when isAnswer was still set from an earlier reply;
        /// data byte 0 becomes msgAns as 01 to 04. On 02, 03 or 04 the method returns at once, so
        /// the thread ends without the closing log entry.
        /// </summary>
        private void ReadFox()
        {
            int stat;
            while (true)
            {
                // A fresh message and an l_len of 1 for each read.
                int l_len = 1;
                CMSG canmsg = new CMSG();
                // stat is declared outside the loop so the log line after it can show the status
                // that ended reading.
                stat = CanRead(handle, ref canmsg, ref l_len);
                if (stat != 0) { break; }
                else if (canmsg.l_id == 0x0100)
                {
                    // The order matters: isAnswerPage depends on isAnswer's value from before this
                    // frame, and only then is isAnswer set.
                    if (isAnswer) { isAnswerPage = true; }
                    isAnswer = true;

                    // Code 1 keeps the reader running. Data values other than 1 to 4 set only the
                    // flags and leave msgAns as it was.
                    if (canmsg.aby_data[0] == 1) { msgAns = "01"; }
                    else if (canmsg.aby_data[0] == 2) { msgAns = "02"; return; }
                    else if (canmsg.aby_data[0] == 3) { msgAns = "03"; return; }
                    else if (canmsg.aby_data[0] == 4) { msgAns = "04"; return; }
                }
            }
            // Reached only when CanRead returns a non-zero status.
            SecretLog.Dispatcher.Invoke(new UpdateLogCallback(this.UpdateLog), new object[] { $"ОШИБКА поток чтения завершен ответ от CAN-fox[{stat}]" });
        }
    }
}
