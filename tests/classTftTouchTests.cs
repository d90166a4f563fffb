/*
 * Checks the bytes classTftTouch sends to /tmp/ttyTFT, read back from a capture file: file
 * flashing through Main, rejection of an empty port name, timer polling gated by the busy flag,
 * and the command checksum.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace tft_board_flash_prog
{
    // Needs the stand-in board on /tmp/ttyTFT: run under stubs/run. The tests share the class's
    // static port, so they stay in this one class and each closes the port at its end.
    public class classTftTouchTests : IDisposable
    {
        const string Port = "/tmp/ttyTFT";
        const string Capture = "/tmp/ttyTFT.bin";

        public classTftTouchTests()
        {
            // Emptied so each test sees only its own bytes.
            File.WriteAllBytes(Capture, new byte[0]);
            classTftTouch.usb_initialize();
        }

        public void Dispose()
        {
            classTftTouch.transmit_timer.Stop();
            classTftTouch.puerto.Close();
        }

        [Fact]
        public void StartWritesFileAsPaddedPages()
        {
            // Values run 1 to 251 and are never zero, so the padding stands apart; 700 bytes fill
            // three 320-byte pages, 960 bytes, leaving 260 zeros.
            byte[] file = Enumerable.Range(0, 700).Select(i => (byte)(i % 251 + 1)).ToArray();
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, file);

            // Runs Main in-process with the port and file arguments; it returns once every page is
            // sent.
            AppDomain.CurrentDomain.ExecuteAssembly(typeof(classTftTouch).Assembly.Location, new[] { Port, path });

            Assert.Equal(file.Concat(new byte[260]).ToArray(), File.ReadAllBytes(Capture));
        }

        [Fact]
        public void EmptyPortNameShowsMessageAndReturnsFalse()
        {
            // The empty-name message box would block the call, so this timer closes the first open
            // form after 200 ms.
            var closer = new System.Windows.Forms.Timer { Interval = 200 };
            closer.Tick += (s, e) => { if (Application.OpenForms.Count > 0) Application.OpenForms[0].Close(); };
            closer.Start();

            Assert.False(classTftTouch.puerto_initialize(""));
            closer.Stop();
        }

        [Fact]
        public void TransmitTimerPollsEvery200msOnlyWhilePortIsFree()
        {
            Assert.True(classTftTouch.puerto_initialize(Port));
            classTftTouch.transmit_timer.Start();
            Thread.Sleep(1100);
            classTftTouch.transmit_timer.Stop();
            Thread.Sleep(300);

            long sent = new FileInfo(Capture).Length;
            // About five 200 ms ticks ran; requiring at least three whole 64-byte frames allows
            // for timing slack.
            Assert.True(sent >= 3 * 64 && sent % 64 == 0, sent + " bytes sent");
            Assert.False(classTftTouch.com_port_busy);

            File.WriteAllBytes(Capture, new byte[0]);
            // With the flag forced busy, the timer must send nothing.
            classTftTouch.com_port_busy = true;
            classTftTouch.transmit_timer.Start();
            Thread.Sleep(500);
            classTftTouch.transmit_timer.Stop();
            Assert.Equal(0, new FileInfo(Capture).Length);
        }

        [Fact]
        public void SendCmdAddsChecksumAndReadsAnswer()
        {
            Assert.True(classTftTouch.puerto_initialize(Port));
            classTftTouch.usb_tx_buffer[0] = 200;
            classTftTouch.usb_tx_buffer[1] = 100;

            // The stand-in sends the answer's second half 100 ms later, after the 50 ms read starts.
            classTftTouch.Send_Cmd();
            // Waits for the busy flag to clear, at most 3 s.
            for (int i = 0; i < 300 && classTftTouch.com_port_busy; i++)
                Thread.Sleep(10);

            byte[] sent = File.ReadAllBytes(Capture);
            Assert.Equal(64, sent.Length);
            // The last two bytes hold the sum 200 + 100 = 300 in little-endian order: 44 + 256 ×
            // 1.
            Assert.Equal(new byte[] { 44, 1 }, sent.Skip(62).ToArray());
            Assert.Equal(sent, classTftTouch.usb_rx_buffer);
            Assert.Equal(0, classTftTouch.usb_tx_buffer[0]);
        }
    }
}
