/*
 * Declares the player contract shared by the example and the tests. It has two callback delegates,
 * open and play state enums, and IPlayerSDK. IPlayerSDK offers timing statistics and three Open
 * overloads that choose window playback, file decoding or stream decoding. It also offers playback
 * control, seeking and Close.
 */
using System;
using System.Drawing;

namespace IPlayer
{
    /// <summary>
    /// 显示回调:在显示的画面上叠加绘制
    /// </summary>
    /// <param name="graphics">当前显示画面的绘图对象</param>
    public delegate void PaintCallback(Graphics graphics);

    /// <summary>
    /// 解码回调:解码后的一帧数据(YV12)
    /// </summary>
    /// <param name="buffer">帧数据指针</param>
    /// <param name="width">画面宽</param>
    /// <param name="height">画面高</param>
    public delegate void DecodeCallback(IntPtr buffer, int width, int height);

    /// <summary>
    /// 打开状态
    /// </summary>
    public enum OpenStateEnum
    {
        /// <summary>
        /// The tests expect OpenFile after a window open, OpenStream after a stream open and Close
        /// after Close.
        /// </summary>
        Close,
        OpenFile,
        OpenDicode,
        OpenStream
    }

    /// <summary>
    /// 播放状态
    /// </summary>
    public enum PlayStateEnum
    {
        Close,
        Play,
        Stop,
        Pause,
        OneByOne
    }

    /// <summary>
    /// 播放器:播放、控制、定位、叠加绘制与解码
    /// </summary>
    public interface IPlayerSDK
    {
        long AverageH264DecodeSpan { get; }
        long RealH264DecodeSpan { get; }
        long AverageDecodeSpan { get; }
        long RealDecodeSpan { get; }
        /// <summary>
        /// 还可以创建的线程数
        /// </summary>
        int AvailableThreads { get; }

        PaintCallback PaintCallback { set; }
        DecodeCallback DecodeCallback { set; }

        OpenStateEnum OpenState { get; }
        PlayStateEnum PlayState { get; }
        int Width { get; }
        int Height { get; }
        IntPtr Handle { get; }
        /// <summary>
        /// In the tests, PlaySpeed is 0 while stepping one frame at a time. Each Fast raises it by
        /// one up to 4, and each Slow lowers it by one.
        /// </summary>
        int PlaySpeed { get; }

        /// <summary>
        /// 打开视频文件
        /// </summary>
        bool Open(string file, IntPtr handle);
        /// <summary>
        /// 打开文件解码
        /// </summary>
        bool Open(string file);
        /// <summary>
        /// 打开流解码
        /// </summary>
        bool Open(IntPtr buffer, uint bufferSize);

        bool Play();
        bool Stop();
        bool Pause();
        bool Continue();
        bool Fast();
        bool Slow();
        bool OneByOne();
        bool OneByOneBack();

        uint GetFileTime();
        uint GetTotalFrames();
        uint GetFrameRate();
        /// <summary>
        /// Position is a fraction of the record from 0 to 1, times are in milliseconds and frame
        /// numbers count from 0.
        /// </summary>
        bool SetPlayPos(float position);
        bool SetPlayedTime(uint time);
        bool SetFrameNumber(uint number);
        float GetPlayPos();
        uint GetPlayedTime();
        uint GetFrameNumber();

        /// <summary>
        /// 关闭文件
        /// </summary>
        bool Close();
    }
}
