/*
 * Runs a serial link to a board that uses fixed 64-byte frames whose last two bytes carry an
 * additive checksum. Send_Cmd and Send_w25_page write data and then start the 50 ms receive timer,
 * which reads one 64-byte answer. The shared com_port_busy flag is set before each send and
 * cleared once the answer is read, so the 200 ms transmit timer skips sending while an answer is
 * pending. usb_initialize must run before any send or read, because it creates the buffers and
 * timers.
 */
using System;
using System.Timers;
using System.Windows.Forms;
using System.Threading;

namespace tft_board_flash_prog
{
    public static class classTftTouch
    {
        public const short USB_TX_BUFFER_LENGH = 64;
        public const short USB_RX_BUFFER_LENGH = 64;

        public static byte[] usb_rx_buffer;
        public static byte[] usb_tx_buffer;
        public static byte[] w25q_page_buffer;

        public static System.Timers.Timer transmit_timer;
        static System.Timers.Timer receive_timer;
        public static bool com_port_busy;

        public static System.IO.Ports.SerialPort puerto = new System.IO.Ports.SerialPort();

        public static void usb_initialize() {
            usb_rx_buffer = new byte[USB_RX_BUFFER_LENGH];
            usb_tx_buffer = new byte[USB_TX_BUFFER_LENGH];
            // Holds 320 bytes, which is five 64-byte frames; Send_w25_page writes it in five
            // chunks.
            w25q_page_buffer = new byte[320];

            transmit_timer = new System.Timers.Timer();
            transmit_timer.Interval = 200; //tiempo de 200 ms para transmisiones cada 200ms
            transmit_timer.Elapsed += transmit_timer_Elapsed;

            receive_timer = new System.Timers.Timer();
            // Its handler stops it on each tick, so it fires once for each send.
            receive_timer.Interval = 50; //tiempo de 50 ms 
            receive_timer.Elapsed += receive_timer_Elapsed;
            
        }

        public static bool puerto_initialize(string port) {
            
            // An empty name gets a message and false; any other name is opened, and Open can throw
            // if the port is unavailable.
            if (port != "") {
                puerto = new System.IO.Ports.SerialPort();
                puerto.PortName = port;
                puerto.BaudRate = 115200;
                puerto.DataBits = 8;
                puerto.Parity = System.IO.Ports.Parity.None;
                puerto.StopBits = System.IO.Ports.StopBits.One;
                puerto.DtrEnable = true;
                puerto.RtsEnable = true;
                puerto.Handshake = System.IO.Ports.Handshake.None;
                puerto.ReadTimeout = 2000;
                puerto.WriteTimeout = 2000;
                if (!puerto.IsOpen)
                    puerto.Open();

                // Clearing the flag lets the transmit timer start sending frames.
                classTftTouch.com_port_busy = false;
                
                return true;
            }
            else
            {
                MessageBox.Show("Fallo de comunicación con el equipo");
                return false;
            }
        }

        /// <summary>
        /// Sends only while the port is open and no earlier answer is pending.
        /// </summary>
        static void transmit_timer_Elapsed(object obj, EventArgs ea) {
                       
            if (puerto.IsOpen)
                if (!com_port_busy)
                {
                    classTftTouch.Send_Cmd();
                }
            
        }

        static void receive_timer_Elapsed(object obj, EventArgs ea)
        {
            receive_timer.Stop();
            if (puerto.IsOpen)
                Read_answer_from_Xmega();
        }
        
        public static void Send_Cmd()
        {
            // Set before writing so the 200 ms timer skips sending; it is cleared after the answer
            // is read, or when the write fails.
            com_port_busy = true;
            
            try
            {
                if (!puerto.IsOpen)
                    puerto.Open();
                // Fills bytes 62 and 63 of the outgoing frame before it is written.
                checksum((byte)USB_TX_BUFFER_LENGH);
                puerto.Write(usb_tx_buffer, 0, USB_TX_BUFFER_LENGH);
            }
            catch
            {
                // No answer will come to clear the flag, and the timer drops the exception: clear it
                // here so that the next tick sends again.
                com_port_busy = false;
                throw;
            }

            receive_timer.Enabled = true;
            receive_timer.Start();
            //vacía el buffer de transmisión
            usb_tx_buffer[0] = 0;
                       
        }

        public static void Send_w25_page() {
            com_port_busy = true;

            if (!puerto.IsOpen)
                puerto.Open();
            // Writes offsets 0, 64, 128, 192 and 256, which cover all 320 bytes, with 5 ms pauses
            // between the chunks.
            puerto.Write(w25q_page_buffer, 0, USB_TX_BUFFER_LENGH);
            Thread.Sleep(5);
            puerto.Write(w25q_page_buffer, USB_TX_BUFFER_LENGH, USB_TX_BUFFER_LENGH);
            Thread.Sleep(5);
            puerto.Write(w25q_page_buffer, USB_TX_BUFFER_LENGH * 2, USB_TX_BUFFER_LENGH);
            Thread.Sleep(5);
            puerto.Write(w25q_page_buffer, USB_TX_BUFFER_LENGH * 3, USB_TX_BUFFER_LENGH);
            Thread.Sleep(5);
            puerto.Write(w25q_page_buffer, USB_TX_BUFFER_LENGH * 4, USB_TX_BUFFER_LENGH);
            receive_timer.Enabled = true;
            receive_timer.Start();
            //vacía el buffer de transmisión
            usb_tx_buffer[0] = 0;
        }

        /// <summary>
        /// Sums bytes 0 through bytes-3 and stores the low byte, then the high byte; for example, a
        /// sum of 300 gives 44 and 1. With 64 bytes, the largest sum is 62 × 255 = 15810, so the
        /// UInt16 never wraps.
        /// </summary>
        static void checksum(byte bytes)
        {
            UInt16 d = 0;

            for (int i = 0; i < bytes - 2; i++)
                d = (UInt16)(d + usb_tx_buffer[i]);

            usb_tx_buffer[bytes - 2] = (byte)(d % 256);
            usb_tx_buffer[bytes - 1] = (byte)(d / 256);
        }

        static void Read_answer_from_Xmega()
        {
            //toma el mensaje del buffer del puerto; si aún faltan bytes los espera, hasta ReadTimeout
            try
            {
                // A single Read can return fewer bytes than asked for, so the loop continues from
                // the current offset until all 64 bytes have arrived.
                for (int received = 0; received < USB_RX_BUFFER_LENGH; )
                    received += puerto.Read(usb_rx_buffer, received, USB_RX_BUFFER_LENGH - received);
            }
            catch (TimeoutException)
            {
                // No whole answer came: nothing of the previous one is left to be taken for this one.
                Array.Clear(usb_rx_buffer, 0, USB_RX_BUFFER_LENGH);
            }
            // Drops any extra bytes so that the next answer is read from the start of its frame.
            if (puerto.BytesToRead > 0)
                puerto.ReadExisting();//vacía el rx buffer
            //calcular cecksum
            int checksum2 = 0;
            // Repeats the sum from checksum over bytes 0–61 of the answer, which are compared with
            // the little-endian value in bytes 62–63.
            for (int i = 0; i < 62; i++)
                checksum2 = checksum2 + usb_rx_buffer[i];

            if (usb_rx_buffer[63] * 256 + usb_rx_buffer[62] == checksum2)
            {
            }
            // Cleared after every read attempt, so the next timer tick can send again.
            classTftTouch.com_port_busy = false;
        }
    }
}
