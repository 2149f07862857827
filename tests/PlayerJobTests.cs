/*
 * Runs PlayerSDKHC end to end on records built in memory. It covers window playback, controls and
 * speed steps, seeking, overlay drawing, file decoding and chunked stream decoding. The head
 * carries a tag, width, height and frame rate. Because every byte of a frame equals its index, a
 * decoded frame's first byte tells which frame it was. The decode tests collect frames in a
 * concurrent dictionary written from the callback thread and wait for them with a five-second
 * limit.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IPlayer;
using Xunit;

namespace PlayerSDK.Tests
{
    /// <summary>
    /// Each job of PlayerSDKHC, through the PlayCtrl stand-in of stubs/PlayCtrl.
    /// </summary>
    public class PlayerJobTests
    {
        /// <summary>
        /// One YV12 frame is a full 16 x 16 luma plane plus two quarter-size chroma planes: 256 +
        /// 64 + 64 = 384 bytes.
        /// </summary>
        const int W = 16, H = 16, FrameSize = W * H * 3 / 2;

        /// <summary>
        /// A record in the stand-in's format: the 40-byte head, then frames whose bytes are their index.
        /// </summary>
        static byte[] Record(int rate, int frames, string tag = "PCTL")
        {
            // For example, Record(25, 12) is 40 + 12 * 384 = 4648 bytes; head bytes 16 to 39 stay
            // zero.
            byte[] record = new byte[40 + frames * FrameSize];
            // The tag fills bytes 0 to 3; tests pass a different tag to build a head the player
            // refuses.
            System.Text.Encoding.ASCII.GetBytes(tag, 0, 4, record, 0);
            BitConverter.GetBytes(W).CopyTo(record, 4);
            BitConverter.GetBytes(H).CopyTo(record, 8);
            BitConverter.GetBytes(rate).CopyTo(record, 12);
            for (int i = 0; i < frames; i++)
                for (int j = 0; j < FrameSize; j++)
                    record[40 + i * FrameSize + j] = (byte)i;
            return record;
        }

        static string RecordFile(int rate, int frames, string tag = "PCTL")
        {
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, Record(rate, frames, tag));
            return file;
        }

        /// <summary>
        /// The form is shown so the panel has a live window handle for the player to draw into.
        /// </summary>
        static Form ShownForm(out Panel panel)
        {
            Form form = new Form { Width = 200, Height = 150 };
            panel = new Panel { Dock = DockStyle.Fill };
            form.Controls.Add(panel);
            form.Show();
            return form;
        }

        [Fact]
        public void PlaysRecordInWindow()
        {
            string file = RecordFile(25, 50);
            Panel panel;
            using (Form form = ShownForm(out panel))
            {
                PlayerSDKHC player = new PlayerSDKHC();
                Assert.True(player.Open(file, panel.Handle));
                Assert.True(player.Play());
                Assert.Equal(OpenStateEnum.OpenFile, player.OpenState);
                Assert.Equal(PlayStateEnum.Play, player.PlayState);
                Assert.Equal(W, player.Width);
                Assert.Equal(H, player.Height);
                Assert.Equal(panel.Handle, player.Handle);

                Assert.True(player.Close());
                Assert.Equal(OpenStateEnum.Close, player.OpenState);
                Assert.Equal(PlayStateEnum.Close, player.PlayState);
            }
            // A head with an unknown tag makes the window open return false rather than throw.
            Assert.False(new PlayerSDKHC().Open(RecordFile(25, 5, "XXXX"), IntPtr.Zero));
        }

        [Fact]
        public void ControlsPlayback()
        {
            PlayerSDKHC player = new PlayerSDKHC();
            // At 2 frames per second, 100 frames last 50 seconds, so playback keeps running
            // through every check.
            Assert.True(player.Open(RecordFile(2, 100), IntPtr.Zero));
            Assert.True(player.Play());

            Assert.True(player.Pause());
            Assert.Equal(PlayStateEnum.Pause, player.PlayState);
            Assert.True(player.Continue());
            Assert.Equal(PlayStateEnum.Play, player.PlayState);

            // Each Fast doubles the rate: 2 * 2^4 = 32 frames per second at speed 4, the top step,
            // so a fifth Fast returns false.
            for (int i = 0; i < 4; i++)
                Assert.True(player.Fast());
            Assert.Equal(4, player.PlaySpeed);
            Assert.Equal(32u, player.GetFrameRate());
            Assert.False(player.Fast());
            Assert.True(player.Slow());
            Assert.Equal(3, player.PlaySpeed);

            // Stepping starts from pause; one step advances exactly one frame and reports speed 0.
            Assert.True(player.Pause());
            uint frame = player.GetFrameNumber();
            Assert.True(player.OneByOne());
            Assert.Equal(frame + 1, player.GetFrameNumber());
            Assert.Equal(PlayStateEnum.OneByOne, player.PlayState);
            Assert.Equal(0, player.PlaySpeed);

            // Stop rewinds to frame 0, and a second Stop while stopped returns false.
            Assert.True(player.Stop());
            Assert.Equal(0u, player.GetFrameNumber());
            Assert.False(player.Stop());
            player.Close();
        }

        [Fact]
        public void SeeksAndReportsProgress()
        {
            PlayerSDKHC player = new PlayerSDKHC();
            Assert.True(player.Open(RecordFile(10, 40), IntPtr.Zero));
            Assert.True(player.Play());
            Assert.True(player.Pause());

            // 40 frames at 10 per second give 4000 ms.
            Assert.Equal(40u, player.GetTotalFrames());
            Assert.Equal(4000u, player.GetFileTime());
            Assert.Equal(10u, player.GetFrameRate());

            // Seeking is linear. 0.5 of 40 frames is frame 20, 1300 ms is frame 13 and frame 7 is
            // 700 ms. Targets at or past the end, 4000 ms or frame 40, return false, while
            // positions outside 0 to 1 throw.
            Assert.True(player.SetPlayPos(0.5f));
            Assert.Equal(20u, player.GetFrameNumber());
            Assert.Equal(0.5f, player.GetPlayPos());

            Assert.True(player.SetPlayedTime(1300));
            Assert.Equal(13u, player.GetFrameNumber());
            Assert.Equal(1300u, player.GetPlayedTime());
            Assert.False(player.SetPlayedTime(4000));

            Assert.True(player.SetFrameNumber(7));
            Assert.Equal(7u, player.GetFrameNumber());
            Assert.Equal(700u, player.GetPlayedTime());
            Assert.False(player.SetFrameNumber(40));

            Assert.Throws<ArgumentOutOfRangeException>(() => player.SetPlayPos(1.5f));
            Assert.Throws<ArgumentOutOfRangeException>(() => player.SetPlayPos(-0.1f));
            player.Close();
        }

        [Fact]
        public void DrawsOverShownFrames()
        {
            string file = RecordFile(25, 50);
            Panel panel;
            using (Form form = ShownForm(out panel))
            {
                ManualResetEvent drawn = new ManualResetEvent(false);
                PlayerSDKHC player = new PlayerSDKHC();
                // Drawing errors are swallowed so a failure on the player's paint thread cannot
                // break the test; only a successful fill signals the event.
                player.PaintCallback = g =>
                {
                    try
                    {
                        g.FillRectangle(Brushes.Red, 0, 0, 8, 8);
                        drawn.Set();
                    }
                    catch (Exception) { }
                };
                Assert.True(player.Open(file, panel.Handle));
                Assert.True(player.Play());

                // The test waits up to five seconds for at least one painted frame.
                Assert.True(drawn.WaitOne(5000));
                player.Close();
            }
        }

        [Fact]
        public void DecodesRecordFile()
        {
            ConcurrentDictionary<byte, int> frames = new ConcurrentDictionary<byte, int>();
            PlayerSDKHC player = Decoder(frames);

            Assert.True(player.Open(RecordFile(25, 12)));
            // A 12-frame record must deliver frames 0 through 11, each 16 x 16.
            AssertDelivered(frames, 12);
            player.Close();
        }

        [Fact]
        public void DecodesLiveStream()
        {
            ConcurrentDictionary<byte, int> frames = new ConcurrentDictionary<byte, int>();
            PlayerSDKHC player = Decoder(frames);
            byte[] record = Record(25, 6);

            // A refused head leaves the player free for the next open.
            Assert.False(player.Open(Unmanaged(Record(25, 0, "XXXX"), 0, 40), 40));
            // The open runs on a task, so a blocking open fails the test after five seconds
            // instead of hanging it.
            Task<bool> open = Task.Run(() => player.Open(Unmanaged(record, 0, 40), 40));
            Assert.True(open.Wait(5000) && open.Result);
            Assert.Equal(OpenStateEnum.OpenStream, player.OpenState);
            Assert.Equal(W, player.Width);
            Assert.Equal(H, player.Height);
            // In the 2344-byte record, the 2304 frame bytes go in as 23 chunks of 100 and a final
            // chunk of 4. Each chunk open is expected to return false, yet the frames still
            // arrive, as AssertDelivered checks.
            for (int at = 40; at < record.Length; at += 100)
            {
                int size = Math.Min(100, record.Length - at);
                Assert.False(player.Open(Unmanaged(record, at, size), (uint)size));
            }

            AssertDelivered(frames, 6);
            player.Close();

            // Close frees the stream's port: more opens than the library has ports all succeed.
            for (int i = 0; i <= 500; i++)
            {
                Assert.True(player.Open(Unmanaged(record, 0, 40), 40));
                player.Close();
            }
        }

        /// <summary>
        /// A player whose DecodeCallback keeps each frame's width and height under its first byte.
        /// </summary>
        static PlayerSDKHC Decoder(ConcurrentDictionary<byte, int> frames)
        {
            // The key is the frame's first byte, and the value packs the size as width * 1000 +
            // height, which is 16016 for 16 x 16. A frame delivered twice overwrites its entry
            // instead of adding one.
            PlayerSDKHC player = new PlayerSDKHC();
            player.DecodeCallback = (buffer, width, height) =>
                frames[Marshal.ReadByte(buffer)] = width * 1000 + height;
            return player;
        }

        /// <summary>
        /// Waits for frames 0..count-1, each W x H.
        /// </summary>
        static void AssertDelivered(ConcurrentDictionary<byte, int> frames, int count)
        {
            // After the count is reached, the keys must be exactly 0 to count-1 and every size
            // 16016, so a skipped or foreign frame fails.
            Assert.True(SpinWait.SpinUntil(() => frames.Count == count, 5000));
            Assert.Equal(Enumerable.Range(0, count).Select(i => (byte)i), frames.Keys.OrderBy(b => b));
            Assert.All(frames.Values, size => Assert.Equal(W * 1000 + H, size));
        }

        /// <summary>
        /// Copies bytes[start, start + length) into newly allocated unmanaged memory and returns
        /// its address for the stream Open.
        /// </summary>
        static IntPtr Unmanaged(byte[] bytes, int start, int length)
        {
            IntPtr buffer = Marshal.AllocHGlobal(length);
            Marshal.Copy(bytes, start, buffer, length);
            return buffer;
        }
    }
}
