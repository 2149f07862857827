/*
 * Checks that PlayerSDKHC answers bad use with ApplicationException. The cases are a file that
 * does not exist, opened in both window and decode mode, controls and queries called with nothing
 * open, and a decode open of a file shorter than the head.
 */
using System;
using System.IO;
using PlayerSDK;
using Xunit;

namespace PlayerSDK.Tests
{
    /// <summary>
    /// The checks of PlayerSDKHC that stop before any call into PlayCtrl.
    /// </summary>
    public class ErrorPathTests
    {
        [Fact]
        public void OpenOfMissingFileThrows()
        {
            // A fresh GUID name makes sure no such file exists.
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".rec");
            PlayerSDKHC player = new PlayerSDKHC();

            Assert.Throws<ApplicationException>(() => player.Open(missing, IntPtr.Zero));
            Assert.Throws<ApplicationException>(() => player.Open(missing));
        }

        [Fact]
        public void ControlsBeforeOpenThrow()
        {
            PlayerSDKHC player = new PlayerSDKHC();

            Assert.Throws<ApplicationException>(() => player.Play());
            Assert.Throws<ApplicationException>(() => player.Stop());
            Assert.Throws<ApplicationException>(() => player.Pause());
            Assert.Throws<ApplicationException>(() => player.Fast());
            Assert.Throws<ApplicationException>(() => player.GetFrameNumber());
            Assert.Throws<ApplicationException>(() => player.SetPlayPos(0.5f));
        }

        [Fact]
        public void DecodeOpenOfShortFileThrows()
        {
            string file = Path.GetTempFileName();
            // 39 bytes is one short of the 40-byte head that decode mode needs.
            File.WriteAllBytes(file, new byte[39]);
            try
            {
                Assert.Throws<ApplicationException>(() => new PlayerSDKHC().Open(file));
            }
            finally
            {
                // The file is deleted even when the assertion fails.
                File.Delete(file);
            }
        }
    }
}
