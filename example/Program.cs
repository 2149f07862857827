/*
 * A command-line sample that drives one shared IPlayerSDK instance in one of three modes, chosen
 * by the first argument: window playback, decoding a record file, or decoding the file as a stream
 * fed in chunks. Playback gives the player a panel's window handle and overlays the played time
 * and frame number through PaintCallback. Decoding prints each frame from DecodeCallback and stops
 * once no frame has arrived for a second. Exit code 0 means success, 1 means failure and 2 means
 * bad arguments.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using IPlayer;
using PlayerSDK;

namespace PlayerExample
{
    /// <summary>
    /// A caller of PlayerSDK: plays a record in a window, or decodes a record file or a stream.
    /// </summary>
    static class Program
    {
        static IPlayerSDK player = new PlayerSDKHC();

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the thread that runs the message
        /// loop.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                if (args.Length == 2 && args[0] == "play")
                    return Play(args[1]);
                if (args.Length == 2 && (args[0] == "decode" || args[0] == "stream"))
                    return Decode(args[1], args[0] == "stream");
                Console.WriteLine("PlayerExample play|decode|stream FILE");
                return 2;
            }
            catch (Exception e) when (e is ApplicationException || e is IOException)
            {
                // Only ApplicationException and IOException become exit code 1 with their message;
                // any other exception propagates.
                Console.WriteLine(e.Message);
                return 1;
            }
        }

        static int Play(string file)
        {
            Form form = new Form { Text = "PlayerExample", Width = 480, Height = 360 };
            Panel panel = new Panel { Dock = DockStyle.Fill };
            form.Controls.Add(panel);
            Font font = new Font(FontFamily.GenericSansSerif, 16);
            // The overlay reads the player's position on each paint, so it shows the time and
            // frame being drawn.
            player.PaintCallback = g => g.DrawString(
                string.Format("{0} ms  frame {1}", player.GetPlayedTime(), player.GetFrameNumber()),
                font, Brushes.Yellow, 10, 10);

            // Reading panel.Handle creates the panel's window before the form is shown, and Play
            // is only tried after Open succeeds.
            if (!player.Open(file, panel.Handle) || !player.Play())
            {
                Console.WriteLine("Record can't be played");
                return 1;
            }
            Console.WriteLine("{0} x {1}, {2} ms, {3} frames, {4} frames/s", player.Width, player.Height,
                player.GetFileTime(), player.GetTotalFrames(), player.GetFrameRate());
            // The player is stopped and closed before Application.Run returns.
            form.FormClosing += (sender, e) => { player.Stop(); player.Close(); };
            Application.Run(form);
            return 0;
        }

        static int Decode(string file, bool stream)
        {
            // Every decoded frame restarts this on the callback's thread, so it measures the quiet
            // time since the last frame, or since the start if no frame arrives.
            Stopwatch sinceFrame = Stopwatch.StartNew();
            player.DecodeCallback = (buffer, width, height) =>
            {
                Console.WriteLine("frame {0} x {1}, first byte {2}", width, height, Marshal.ReadByte(buffer));
                sinceFrame.Restart();
            };

            bool opened;
            if (stream)
            {
                byte[] record = File.ReadAllBytes(file);
                // The 40-byte head is opened on its own first; a shorter file is refused without
                // calling the player.
                opened = record.Length >= 40 && player.Open(Unmanaged(record, 0, 40), 40);
                // The rest follows in 4096-byte chunks through the same overload, and their
                // results are not checked. For example, a 10,000-byte file gives chunks at offsets
                // 40, 4136 and 8232, the last one 1768 bytes long.
                for (int at = 40; opened && at < record.Length; at += 4096)
                {
                    int size = Math.Min(4096, record.Length - at);
                    player.Open(Unmanaged(record, at, size), (uint)size);
                }
            }
            else
                opened = player.Open(file);
            if (!opened)
            {
                Console.WriteLine("Record can't be decoded");
                return 1;
            }

            // This polls until a full second passes with no new frame, and only then reads the
            // averages.
            while (sinceFrame.ElapsedMilliseconds < 1000)
                Thread.Sleep(100);
            Console.WriteLine("AverageH264DecodeSpan {0} ms, AverageDecodeSpan {1} ms",
                player.AverageH264DecodeSpan, player.AverageDecodeSpan);
            player.Close();
            return 0;
        }

        static IntPtr Unmanaged(byte[] bytes, int start, int length)
        {
            IntPtr buffer = Marshal.AllocHGlobal(length);
            Marshal.Copy(bytes, start, buffer, length);
            return buffer;
        }
    }
}
