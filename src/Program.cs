/*
 * Opens the serial port named by the first argument, then either writes the file named by the
 * second argument to the board page by page or, with no second argument, starts the transmit timer
 * and keeps running until a console line is read.
 */
using System;
using System.IO;

namespace tft_board_flash_prog
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            classTftTouch.usb_initialize();
            if (!classTftTouch.puerto_initialize(args.Length > 0 ? args[0] : ""))
                return;

            if (args.Length > 1)
            {
                // Writes the file a 320-byte page at a time, the last page padded with zeros.
                byte[] file = File.ReadAllBytes(args[1]);
                for (int offset = 0; offset < file.Length; offset += classTftTouch.w25q_page_buffer.Length)
                {
                    Array.Clear(classTftTouch.w25q_page_buffer, 0, classTftTouch.w25q_page_buffer.Length);
                    Array.Copy(file, offset, classTftTouch.w25q_page_buffer, 0,
                        Math.Min(classTftTouch.w25q_page_buffer.Length, file.Length - offset));
                    classTftTouch.Send_w25_page();
                    // The shared page buffer is refilled for the next page only after the busy
                    // flag clears.
                    while (classTftTouch.com_port_busy)
                        System.Threading.Thread.Sleep(10);
                }
                return;
            }

            classTftTouch.transmit_timer.Start();
            Console.ReadLine();
        }
    }
}
