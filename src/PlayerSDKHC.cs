/*
 * Wraps the native PlayCtrl library as an IPlayerSDK player with three ways in, each recorded in
 * openState. Open(file, handle) plays a file into a window, and the playback methods work only in
 * that state. Open(file) opens the file's first 40 bytes as a file-mode stream and then has a pool
 * thread feed the rest. Open(buffer, size) sets up a realtime stream on its first call and feeds
 * data on later calls. In the decode and stream modes, native decode callbacks copy each frame and
 * hand it to pool threads that run the user's DecodeCallback and record timings. Close releases
 * the port by the path matching openState.
 */
using System;
using IPlayer;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Diagnostics;

namespace PlayerSDK
{
    /// <summary>
    /// One native port per instance: playerPort starts at -1 and is set back to -1 by OpenFailed
    /// and Close, and openState picks which release path Close takes.
    /// </summary>
    public class PlayerSDKHC:IPlayerSDK
    {
        #region    Private Member

        /// <summary>
        /// Display window; kept from the first non-zero handle given to Open(file, handle) until
        /// Close clears it in the OpenFile case, and passed to PlayM4_Play by Play.
        /// </summary>
        IntPtr handle = IntPtr.Zero;
        int playerPort = -1;
        //正在播放的速度
        int playSpeed = 0;

        int width, height;

        /// <summary>
        /// Both frame counters start at 1 so the average properties never divide by zero; the
        /// divisor is one more than the frames seen, e.g. 3 callbacks totalling 90 ms give 90 / 4 =
        /// 22.
        /// </summary>
        long countH264DecodeFrame = 1;
        /// <summary>
        /// Total milliseconds between consecutive native decode callbacks, added up in DecCallBack.
        /// </summary>
        long sumH264DecodeSpan;
        //当前帧-前一帧的解码时间（包含反转耗时）
        long realH264DecodeSpan;

        /// <summary>
        /// Same scheme as the H264 counters, but timing the user decode callback on pool threads.
        /// </summary>
        long countDecodeFrame = 1;
        long sumDecodeSpan;
        long realDecodeSpan;

        /// <summary>
        /// Restarted on each native decode callback, so its elapsed time at the next callback is
        /// the gap between frames; it reads 0 on the first callback because it has not been started
        /// yet.
        /// </summary>
        Stopwatch watchFrameDecode = new Stopwatch();

        //可用工作线程的个数
        int workerThreads, completionPortThreads;
        /// <summary>
        /// openState says which Open overload succeeded and gates every playback method; playState
        /// only tracks the last successful playback command.
        /// </summary>
        OpenStateEnum openState = OpenStateEnum.Close;
        PlayStateEnum playState = PlayStateEnum.Close;


        //解码写数据锁
        AutoResetEvent InputLock = new AutoResetEvent(true);

        #endregion

        #region    Public Props

        /// <summary>
        /// Uses the +1 divisor from countH264DecodeFrame, so the value is slightly below the true
        /// mean.
        /// </summary>
        public long AverageH264DecodeSpan
        {
            // This is integer division, so the fraction is truncated.
            get { return sumH264DecodeSpan / countH264DecodeFrame; }
        }

        public long RealH264DecodeSpan
        {
            get { return realH264DecodeSpan; }
        }

        public long AverageDecodeSpan
        {
            // Same +1 divisor; sum and count are updated by pool threads.
            get { return sumDecodeSpan / countDecodeFrame; }
        }

        public long RealDecodeSpan
        {
            get { return realDecodeSpan; }
        }

        /// <summary>
        /// 还可以创建的线程数
        /// </summary>
        public int AvailableThreads
        {
            // Refreshed at the end of each DecCallBack, so it stays 0 until the first decoded
            // frame.
            get { return workerThreads; }
        }
        #endregion
        #region    PlayCtrl callBack

        /// <summary>
        /// The delegates are kept in fields so the garbage collector cannot collect them while the
        /// native library still holds their function pointers.
        /// </summary>
        PlayCtrl.DrawFun DrawCallbackHandle;
        PlayCtrl.DecCBFun DecCBCallbackHandle;

        /// <summary>
        /// Carries one copied frame and its size to a pool thread; Buffer is unmanaged memory that
        /// DecodeCall frees.
        /// </summary>
        struct DecodeBuffer
        {
            public readonly IntPtr Buffer;
            public int Width;
            public int Height;

            public DecodeBuffer(IntPtr buffer, int width, int height)
            {
                this.Buffer = buffer;
                this.Width = width;
                this.Height = height;
            }
        }

        /// <summary>
        /// 解码回调
        /// </summary>
        private void DecCallBack(int nPort, IntPtr pBuf, int nSize, ref PlayCtrl.FRAME_INFO pFrameInfo, int nReserved1, int nReserved2)
        {
            // Reading, resetting and restarting in this order measures the time since the previous
            // callback.
            realH264DecodeSpan = watchFrameDecode.ElapsedMilliseconds;
            watchFrameDecode.Reset();
            watchFrameDecode.Start();

            sumH264DecodeSpan += realH264DecodeSpan;
            countH264DecodeFrame++;
            // Without a decode callback no copy is made and nothing is queued; only the timing is
            // recorded.
            if (decodeCallback != null)
            {
                // pBuf is valid only during this callback, so the pool thread gets a copy, which it frees.
                IntPtr copy = Marshal.AllocHGlobal(nSize);
                unsafe { Buffer.MemoryCopy(pBuf.ToPointer(), copy.ToPointer(), nSize, nSize); }
                // Width and height are copied out of the frame info now, so the pool thread never
                // reads pFrameInfo.
                ThreadPool.QueueUserWorkItem(DecodeCall, new DecodeBuffer(copy, pFrameInfo.nWidth, pFrameInfo.nHeight));
            }
            // Sampled after queueing, so AvailableThreads reflects the work item just added.
            ThreadPool.GetAvailableThreads(out workerThreads, out completionPortThreads);
        }

        /// <summary>
        /// 显示回调
        /// </summary>
        private void DrawCallback(int nPort, IntPtr hDc, int nUser)
        {
            // Graphics.FromHdc wraps the device context that the library supplies for the duration
            // of this callback, so drawing goes onto the frame being shown. The Graphics is disposed
            // when the paint callback returns.
            if (paintCallback != null)
                using (Graphics graphics = Graphics.FromHdc(hDc))
                    paintCallback(graphics);
        }

        /// <summary>
        /// Runs on a pool thread, one per frame, so several may run at once and frames may finish
        /// out of order.
        /// </summary>
        void DecodeCall(object state)
        {
            DecodeBuffer db = (DecodeBuffer)state;
            Stopwatch watch = Stopwatch.StartNew();
            decodeCallback(db.Buffer, db.Width, db.Height);
            // This is the time spent inside the user callback only. The native decode interval is
            // measured separately. Several pool threads may finish at once, so the sum and count
            // are added atomically.
            long span = watch.ElapsedMilliseconds;
            realDecodeSpan = span;
            Interlocked.Add(ref sumDecodeSpan, span);
            Interlocked.Increment(ref countDecodeFrame);
            // The buffer is freed as soon as the user callback returns, so the callback must not
            // keep the pointer.
            Marshal.FreeHGlobal(db.Buffer);
        }
        #endregion

        #region    Public delegate

        /// <summary>
        /// Write-only; DrawCallback reads it on every drawn frame, and setting null stops the
        /// overlay.
        /// </summary>
        public PaintCallback PaintCallback
        {
            set { this.paintCallback = value; }
        }
        PaintCallback paintCallback;

        /// <summary>
        /// Must be set before Open(file), or no feeding thread is started, and before Open(buffer,
        /// size), or no frames are queued.
        /// </summary>
        public DecodeCallback DecodeCallback
        {
            set { this.decodeCallback = value; }
        }
        DecodeCallback decodeCallback;

        #endregion
        #region    Public Member

        /// <summary>
        /// 打开状态
        /// </summary>
        public OpenStateEnum OpenState
        {
            get { return openState; }
        }

        /// <summary>
        /// 播放状态
        /// </summary>
        public PlayStateEnum PlayState
        {
            get { return playState; }
        }

        /// <summary>
        /// 视频宽度(一至二秒后开始获取)
        /// </summary>
        public int Width
        {
            // Filled by Play and by the first Open(buffer, size); 0 until then.
            get { return width; }
        }

        /// <summary>
        /// 视频高度(一至二秒后开始获取)
        /// </summary>
        public int Height
        {
            get { return height; }
        }

        /// <summary>
        /// 播放渲染的控件句柄
        /// </summary>
        public IntPtr Handle
        {
            get { return handle; }
        }

        /// <summary>
        /// 播放速度
        /// </summary>
        public int PlaySpeed
        {
            get { return playSpeed; }
        }


        /// <summary>
        /// 打开视频文件
        /// </summary>
        /// <param name="file">文件全名</param>
        /// <param name="handle">显示用控件句柄</param>
        /// <returns>是否OK</returns>
        public bool Open(string file, IntPtr handle)
        {
            // Both checks throw before a port is taken.
            FileInfo fi = new FileInfo(file);
            if (!fi.Exists)
                throw new ApplicationException("Record is not exist!|Open");
            if (openState != OpenStateEnum.Close)
                throw new ApplicationException("Record has Opened!|Open");

            // GetPort writes the new port number into playerPort through the ref parameter.
            if (!PlayCtrl.PlayM4_GetPort(ref playerPort))
                return false;
            if (playerPort < 0 || playerPort > 500)
                throw new ArgumentOutOfRangeException("Port out of range!|Open");

            // Only the first non-zero handle is kept; a different handle passed later is ignored
            // until Close resets it.
            if (this.handle == IntPtr.Zero && handle != IntPtr.Zero)
                this.handle = handle;
            // The file-end message is registered only when a window is known; the message number
            // is passed through unchanged.
            if (this.handle != IntPtr.Zero)
                PlayCtrl.PlayM4_SetFileEndMsg(playerPort, this.handle, 0x1111);

            if (PlayCtrl.PlayM4_OpenFile(playerPort, file))
            {
                openState = OpenStateEnum.OpenFile;

                // The draw callback is registered after the file opens and before Play, as the
                // library requires for overlays.
                DrawCallbackHandle = DrawCallback;
                PlayCtrl.PlayM4_RigisterDrawFun(playerPort, DrawCallbackHandle, 0);
                return true;
            }
            // Passing IntPtr.Zero is harmless because Marshal.FreeHGlobal ignores a zero pointer;
            // only the port is freed here.
            return OpenFailed(IntPtr.Zero, null);
        }

        /// <summary>
        /// 打开失败:释放头数据、文件流与已获取的端口,并放开流打开所等的InputLock
        /// </summary>
        /// <returns>false</returns>
        bool OpenFailed(IntPtr headBuffer, FileStream fs)
        {
            Marshal.FreeHGlobal(headBuffer);
            if (fs != null)
                fs.Close();
            if (playerPort >= 0)
                PlayCtrl.PlayM4_FreePort(playerPort);
            playerPort = -1;
            // Releases the wait taken in Open(buffer, size); on other paths the AutoResetEvent is
            // simply left signalled.
            InputLock.Set();
            return false;
        }

        /// <summary>
        /// 播放视频
        /// </summary>
        /// <returns>是否OK</returns>
        public bool Play()
        {
            // Only file mode is allowed; the decode and stream modes already call PlayM4_Play
            // inside Open.
            if (openState != OpenStateEnum.OpenFile)
                throw new ApplicationException("File is not opened!|Play");

            if (PlayCtrl.PlayM4_Play(playerPort, handle))
            {
                playSpeed = 0;
                playState = PlayStateEnum.Play;
                // The return value is ignored, so width and height keep their previous values if
                // the size is not known yet.
                PlayCtrl.PlayM4_GetPictureSize(playerPort, out width, out height);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 停止播放
        /// </summary>
        /// <returns>是否OK</returns>
        public bool Stop()
        {
            if (openState != OpenStateEnum.OpenFile)
                throw new ApplicationException("File is not opened!|Stop");

            // No native call is made when already stopped or closed, so a second Stop in a row
            // returns false.
            if ((playState != PlayStateEnum.Close && playState != PlayStateEnum.Stop) && PlayCtrl.PlayM4_Stop(playerPort))
            {
                playState = PlayStateEnum.Stop;
                return true;
            }
            return false;
        }

        /// <summary>
        /// 暂停
        /// </summary>
        /// <returns>是否OK</returns>
        public bool Pause()
        {
            if (openState != OpenStateEnum.OpenFile)
                throw new ApplicationException("File is not opened!|Pause");

            // Pause and Continue make the same native call with true or false and set playState to
            // Pause or Play.
            if (PlayCtrl.PlayM4_Pause(playerPort, true))
            {
                playState = PlayStateEnum.Pause;
                return true;
            }
            return false;
        }

        /// <summary>
        /// 继续播放
        /// </summary>
        /// <returns>是否OK</returns>
        public bool Continue()
        {
            if (openState != OpenStateEnum.OpenFile)
                throw new ApplicationException("File is not opened!|Continue");

            if (PlayCtrl.PlayM4_Pause(playerPort, false))
            {
                playState = PlayStateEnum.Play;
                return true;
            }
            return false;
        }

        /// <summary>
        /// 快放
        /// </summary>
        /// <returns>是否OK</returns>
        public bool Fast()
        {
            if (openState != OpenStateEnum.OpenFile)
                throw new ApplicationException("File is not opened!|Fast");

            // playSpeed counts net steps from normal within -4..4; from 0, four Fast calls reach 4
            // and a fifth returns false without calling the library, while Slow steps back one at
            // a time.
            if (playSpeed < 4 && PlayCtrl.PlayM4_Fast(playerPort))
            {
                playSpeed++;
                // Changing speed sets Play even if the player was paused.
                playState = PlayStateEnum.Play;
                return true;
            }
            return false;
        }

        /// <summary>
        /// 慢放
        /// </summary>
        /// <returns>是否OK</returns>
        public bool Slow()
        {
            if (openState != OpenStateEnum.OpenFile)
                throw new ApplicationException("File is not opened!|Slow");

            if (playSpeed > -4 && PlayCtrl.PlayM4_Slow(playerPort))
            {
                playSpeed--;
                playState = PlayStateEnum.Play;
                return true;
            }
            return false;
        }

        /// <summary>
        /// 单帧播放
        /// </summary>
        /// <returns>是否OK</returns>
        public bool OneByOne()
        {
            if (openState != OpenStateEnum.OpenFile)
                throw new ApplicationException("File is not opened!|OneByOne");

            if (PlayCtrl.PlayM4_OneByOne(playerPort))
            {
                // Single-frame stepping resets the speed count to normal.
                playSpeed = 0;
                playState = PlayStateEnum.OneByOne;
                return true;
            }
            return false;
        }

        /// <summary>
        /// 反向单帧播放(目前虽有定义，但在此PlayCtrl的版本内未实现)
        /// </summary>
        /// <returns>是否OK</returns>
        public bool OneByOneBack()
        {
            // Always throws, whatever the open state.
            throw new NotSupportedException();
        }

        /// <summary>
        /// 获取视频文件总时间
        /// </summary>
        /// <returns>单位:ms</returns>
        public uint GetFileTime()
        {
            if (openState != OpenStateEnum.OpenFile)
                throw new ApplicationException("File is not opened!|GetFileTime");

            // Convert.ToUInt32 throws OverflowException if the library returns a negative time.
            return Convert.ToUInt32(PlayCtrl.PlayM4_GetFileTime(playerPort));
        }

        /// <summary>
        /// 获取视频文件总帧数
        /// </summary>
        /// <returns>切片数</returns>
        public uint GetTotalFrames()
        {
            if (openState != OpenStateEnum.OpenFile)
                throw new ApplicationException("File is not opened!|GetTotalFrames");

            // Same conversion: a negative frame count throws OverflowException.
            return Convert.ToUInt32(PlayCtrl.PlayM4_GetFileTotalFrames(playerPort));
        }

        /// <summary>
        /// 获取当前播放帧率
        /// </summary>
        /// <returns>帧数</returns>
        public uint GetFrameRate()
        {
            if (openState != OpenStateEnum.OpenFile)
                throw new ApplicationException("File is not opened!|GetFrameRate");

            return PlayCtrl.PlayM4_GetCurrentFrameRate(playerPort);
        }

        /// <summary>
        /// 设置播放位置
        /// </summary>
        /// <param name="position">相对值(0-1)</param>
        /// <returns>是否OK</returns>
        public bool SetPlayPos(float position)
        {
            if (openState != OpenStateEnum.OpenFile)
                throw new ApplicationException("File is not opened!|SetPlayPos");
            // Both ends are allowed: 0 is the start and 1 is the end.
            if (position > 1 || position < 0)
                throw new ArgumentOutOfRangeException("Position must be between 0 and 1!SetPlayPos");

            return PlayCtrl.PlayM4_SetPlayPos(playerPort, position);
        }

        /// <summary>
        /// 指定播放时间
        /// </summary>
        /// <param name="time">单位:ms</param>
        /// <returns>是否OK</returns>
        public bool SetPlayedTime(uint time)
        {
            if (openState != OpenStateEnum.OpenFile)
                throw new ApplicationException("File is not opened!|SetPlayedTime");

            // Times above int.MaxValue milliseconds make Convert.ToInt32 throw OverflowException.
            return PlayCtrl.PlayM4_SetPlayedTimeEx(playerPort, Convert.ToInt32(time));
        }

        /// <summary>
        /// 设置播放帧数
        /// </summary>
        /// <param name="number">帧数</param>
        /// <returns>是否OK</returns>
        public bool SetFrameNumber(uint number)
        {
            if (openState != OpenStateEnum.OpenFile)
                throw new ApplicationException("File is not opened!|SetFrameNumber");

            // Frame numbers above int.MaxValue throw OverflowException for the same reason.
            return PlayCtrl.PlayM4_SetCurrentFrameNum(playerPort, Convert.ToInt32(number));
        }

        /// <summary>
        /// 获取播放位置
        /// </summary>
        /// <returns>当前播放位置的相对值(0-1)</returns>
        public float GetPlayPos()
        {
            if (openState != OpenStateEnum.OpenFile)
                throw new ApplicationException("File is not opened!|GetPlayPos");

            return PlayCtrl.PlayM4_GetPlayPos(playerPort);
        }

        /// <summary>
        /// 获取已播放时间
        /// </summary>
        /// <returns>单位:ms</returns>
        public uint GetPlayedTime()
        {
            if (openState != OpenStateEnum.OpenFile)
                throw new ApplicationException("File is not opened!|GetPlayedTime");

            return PlayCtrl.PlayM4_GetPlayedTimeEx(playerPort);
        }

        /// <summary>
        /// 获取当前帧数
        /// </summary>
        /// <returns>当前帧数</returns>
        public uint GetFrameNumber()
        {
            if (openState != OpenStateEnum.OpenFile)
                throw new ApplicationException("File is not opened!|GetFrameNumber");

            return PlayCtrl.PlayM4_GetCurrentFrameNum(playerPort);
        }


        /// <summary>
        /// 打开文件解码
        /// </summary>
        /// <param name="file">文件名</param>
        public bool Open(string file)
        {
            FileInfo fi = new FileInfo(file);
            if (!fi.Exists)
                throw new ApplicationException("Record is not exist!|OpenFileDecode");

            const ushort fileHeadLen = 40;
            // Files shorter than the 40-byte header are rejected before any resource is allocated.
            if (fi.Length < fileHeadLen)
                throw new ApplicationException("Head length error!|OpenFileDecode");

            byte[] headBytes = new byte[fileHeadLen];
            // Freed by OpenFailed on every failure, or after success further down.
            IntPtr headBuffer = Marshal.AllocHGlobal(headBytes.Length);

            FileStream fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read);
            // The stream is left at offset 40, so RecordCall feeds only the bytes after the
            // header.
            fs.Read(headBytes, 0, fileHeadLen);
            Marshal.Copy(headBytes, 0, headBuffer, fileHeadLen);

            #region    首次打开

            if (!PlayCtrl.PlayM4_GetPort(ref playerPort))
                return OpenFailed(headBuffer, fs);

            // File mode has to be set before OpenStream.
            if (!PlayCtrl.PlayM4_SetStreamOpenMode(playerPort, PlayCtrl.STREAME_FILE))
                return OpenFailed(headBuffer, fs);

            // Buffer pool of 1024 * 600 = 614400 bytes, inside the 0.3M to 15M range the library
            // accepts.
            if (!PlayCtrl.PlayM4_OpenStream(playerPort, headBuffer, Convert.ToUInt32(headBytes.Length), 1024 * 600))
                return OpenFailed(headBuffer, fs);
            // 1 turns on the decode callback; the callback itself is registered next.
            if (!PlayCtrl.PlayM4_SetDecCBStream(playerPort, 1))
                return OpenFailed(headBuffer, fs);

            DecCBCallbackHandle = DecCallBack;
            if (!PlayCtrl.PlayM4_SetDecCallBack(playerPort, DecCBCallbackHandle))
                return OpenFailed(headBuffer, fs);

            // Play with no window starts decoding without display and must come before any
            // InputData, otherwise input is discarded.
            if (!PlayCtrl.PlayM4_Play(playerPort, IntPtr.Zero))
                return OpenFailed(headBuffer, fs);

            // In this state every playback method throws, since they all require OpenFile.
            openState = OpenStateEnum.OpenDicode;

            Marshal.FreeHGlobal(headBuffer);
            #endregion

            // Data is fed only when a decode callback was set before Open. The stream is passed to
            // the worker, which closes it when done; without a callback it is closed here.
            if (decodeCallback != null)
                ThreadPool.QueueUserWorkItem(RecordCall, fs);
            else
                fs.Close();

            // Returns true even when no feeding thread was started.
            return true;
        }

        /// <summary>
        /// Feeds the file in 10240-byte chunks through one reused unmanaged buffer, sleeping 40 ms
        /// between chunks, which caps input at 10240 * 1000 / 40 = 256000 bytes per second.
        /// </summary>
        private void RecordCall(object state)
        {
            FileStream fs = state as FileStream;

            byte[] buffer = new byte[10240];
            IntPtr ptrBuffer = Marshal.AllocHGlobal(buffer.Length);
            while (fs.Position < fs.Length)
            {
                int read = fs.Read(buffer, 0, buffer.Length);
                // Stops as soon as Read returns nothing, even if Position is still below Length.
                if (read <= 0)
                    break;
                Marshal.Copy(buffer, 0, ptrBuffer, read);
                PlayCtrl.PlayM4_InputData(playerPort, ptrBuffer, Convert.ToUInt32(read));
                Thread.Sleep(40);
            }
            // The stream and the unmanaged buffer are released only here, once feeding ends.
            fs.Close();
            Marshal.FreeHGlobal(ptrBuffer);
        }

        /// <summary>
        /// 打开流解码
        /// </summary>
        /// <param name="buffer">文件头的数组指针(最好70byte)</param>
        public bool Open(IntPtr buffer, uint bufferSize)
        {
            // The first call in the Close state treats buffer as the stream header; later calls in
            // the OpenStream state treat it as data.
            if (openState == OpenStateEnum.Close)
            {
                // InputLock holds other callers back while the stream is being set up. It is set
                // again when the setup ends, whether it succeeds or fails.
                InputLock.WaitOne();
                //首次打开,创建流对象
                if (!PlayCtrl.PlayM4_GetPort(ref playerPort))
                {
                    return OpenFailed(buffer, null);
                }

                if (!PlayCtrl.PlayM4_SetStreamOpenMode(playerPort, PlayCtrl.STREAME_REALTIME))
                    return OpenFailed(buffer, null);

                if (!PlayCtrl.PlayM4_OpenStream(playerPort, buffer, bufferSize, 1024 * 600))
                    return OpenFailed(buffer, null);

                // The picture size is read right after OpenStream, and a failure here aborts the
                // whole setup.
                if (!PlayCtrl.PlayM4_GetPictureSize(playerPort, out width, out height))
                    return OpenFailed(buffer, null);
                if (!PlayCtrl.PlayM4_SetDecCBStream(playerPort, 1))
                    return OpenFailed(buffer, null);

                DecCBCallbackHandle = DecCallBack;
                if (!PlayCtrl.PlayM4_SetDecCallBack(playerPort, DecCBCallbackHandle))
                    return OpenFailed(buffer, null);

                if (!PlayCtrl.PlayM4_Play(playerPort, IntPtr.Zero))
                    return OpenFailed(buffer, null);

                #region   释放内存块
                // On the setup and feed paths the method owns buffer and frees it, so the caller
                // must allocate it with AllocHGlobal and must not reuse it.
                Marshal.FreeHGlobal(buffer);
                #endregion

                // From here on every call takes the feed branch.
                openState = OpenStateEnum.OpenStream;

                // Releases waiting callers only after the state is set.
                InputLock.Set();
                return true;
            }
            else if (openState == OpenStateEnum.OpenStream)
            {
                // The InputData result is not returned to the caller.
                PlayCtrl.PlayM4_InputData(playerPort, buffer, bufferSize);
                #region   释放内存块
                Marshal.FreeHGlobal(buffer);
                #endregion
            }
            // Feed calls also return false, so true marks only a completed setup.
            return false;
        }
        #endregion

        #region    Public Method

        /// <summary>
        /// 关闭文件
        /// </summary>
        public bool Close()
        {
            // Does nothing without a port and returns true in every case.
            if (playerPort >= 0)
            {
                switch (openState)
                {
                    case OpenStateEnum.OpenFile:
                        // The file is closed before its port is freed.
                        PlayCtrl.PlayM4_CloseFile(playerPort);
                        PlayCtrl.PlayM4_FreePort(playerPort);
                        // Clearing handle lets the next Open(file, handle) take a new window.
                        handle = IntPtr.Zero;
                        playSpeed = 0;
                        playerPort = -1;
                        playState = PlayStateEnum.Close;
                        openState = OpenStateEnum.Close;
                        break;
                    case OpenStateEnum.OpenDicode:
                    case OpenStateEnum.OpenStream:
                        // The decode and stream opens stop and release their stream and port here, but
                        // playState is left unchanged.
                        PlayCtrl.PlayM4_Stop(playerPort);
                        // Stop, then CloseStream, then FreePort; the port is released last.
                        PlayCtrl.PlayM4_CloseStream(playerPort);
                        PlayCtrl.PlayM4_FreePort(playerPort);
                        break;
                    case OpenStateEnum.Close:
                        break;
                    default:
                        break;
                }

                // Reset after the switch so every case, including the empty ones, ends closed with
                // no port.
                openState = OpenStateEnum.Close;
                playerPort = -1;
            }


            return true;
        }
        #endregion
    }
}
