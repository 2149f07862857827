using System;
using System.Runtime.InteropServices;

namespace PlayerSDK
{
    /// <summary>
    /// This is a static P/Invoke wrapper over PlayCtrl.dll. Every call takes a port from
    /// PlayM4_GetPort, which must later be returned with PlayM4_FreePort.
    /// </summary>
    public static class PlayCtrl
    {
        /// <summary>
        /// 从播放库得到一个播放通道号，同时分配了ActiveX和播放库内部管理播放通道的数据结构和缓冲区 
        /// 调用其他函数之前，必须先调用这个函数 
        /// </summary>
        /// <param name="Port">通过引用返回播放库的端口号，返回的播放端口号从0开始分配。 </param>
        /// <returns>成功返回TRUE，失败返回FALSE，通道已经被占满会失败、或者内存分配失败会失败</returns>
        [DllImport("PlayCtrl.dll")]
        public static extern bool PlayM4_GetPort(ref int Port);

        /// <summary>
        /// 释放播放库的播放通道号，同时释放ActiveX中和播放库内部管理播放通道的数据结构和缓冲区。
        /// </summary>
        /// <param name="Port">播放库的播放通道号</param>
        /// <returns>成功返回TRUE，失败返回FALSE，会失败的原因是播放通道没有分配或者端口号错误</returns>
        [DllImport("PlayCtrl.dll")]
        public static extern bool PlayM4_FreePort(int Port);


        /// <summary>
        /// Pass these modes to PlayM4_SetStreamOpenMode before PlayM4_OpenStream. 0 selects
        /// real-time stream input and 1 selects file input.
        /// </summary>
        public static readonly ushort STREAME_REALTIME = 0;
        public static readonly ushort STREAME_FILE = 1;
        /// <summary>
        /// 设置打开的码流数据的模式(实时流或者文件)，必须在打开码流之前调用 
        /// 文件方式不解码打包的方式从打开文件头数据的结构来确定
        /// </summary>
        /// <param name="nPort">播放库的播放通道号</param>
        /// <param name="nMode">打开码流的模式，实时流的方式或者文件的方式</param>
        /// <returns>成功返回TRUE，失败返回FALSE 越界或者顺序不对会失败</returns>
        [DllImport("PlayCtrl.dll")]
        public static extern bool PlayM4_SetStreamOpenMode(int nPort, ushort nMode);

        /// <summary>
        /// 在播放库的端口号对应的端口上打开一个码流通道，准备一定的资源，这些资源包括文件头相关信息和播放库内部缓冲， 成功以后就可以对输入码流进行解码和其他相关操作。通过PlayM4_SetStreamOpenMode设置是以文件方式还是数据方式，如果以数据方式打开，就需要在打开以后PlayM4_Play之前调用PlayM4_SetSecretKey设置码流加密的密钥。 
        /// </summary>
        /// <param name="nPort">播放库的播放通道号</param>
        /// <param name="pFileHeadBuf">必须指向文件头的长度为FILE_HEAD大小的内存</param>
        /// <param name="nSize">头大小固定为FILE_HEAD</param>
        /// <param name="nBufPoolSize">码流输入数据的缓冲池的大小(0.3M-15M), 0.3M是在本机上能播放起来的值，以后的播放可以通过PlayM4_ResetSourceBuffer来改变缓冲池大小。</param>
        /// <returns>成功返回TRUE，失败返回FALSE，已经打开过码流会失败，分配资源失败会失败</returns>
        [DllImport("PlayCtrl.dll")]
        public static extern bool PlayM4_OpenStream(int nPort, IntPtr pFileHeadBuf, uint nSize, uint nBufPoolSize);

        /// <summary>
        /// The size is returned in pixels through the out parameters. It may be zero if no frame
        /// has been decoded yet.
        /// </summary>
        [DllImport("PlayCtrl.dll")]
        public static extern bool PlayM4_GetPictureSize(int nPort, out int pWidth, out int pHeight);

        /// <summary>
        /// 设置是否做数据回调，播放库默认情况下只做解码显示，不做直接数据回调， 一定要解码后的数据才需要数据回调设置。 
        /// 如果不做回调，nStream填0，做回调设置为1
        /// 回调的数据无论设置解码不解码都会被解码，回调的数据如果是视频除了返回YV12以外，还有视频的编码类型，如果是帧方式，表明一帧的起始，帧方式可以设置1-100ms的定时器。如果回调音频数据，只有帧方式，而且只返回一个数据类似视频的帧头数据，音频不返回编码类型。
        /// </summary>
        [DllImport("PlayCtrl.dll")]
        public static extern bool PlayM4_SetDecCBStream(int nPort, ushort nStream);

        /// <summary>
        /// The delegate must match the native callback signature exactly. FRAME_INFO is passed by
        /// reference and is valid only during the call. pBuf points at decoded frame data owned by
        /// the library.
        /// </summary>
        public delegate void DecCBFun(int nPort, IntPtr pBuf, int nSize, ref FRAME_INFO pFrameInfo, int nReserved1, int nReserved2);
        /// <summary>
        /// 设置或者替换解码数据回调函数，跟PlayM4_SetDisplayCallBack不同的是，这个是解码以后，显示之前的数据的回调
        /// </summary>
        [DllImport("PlayCtrl.dll")]
        public static extern bool PlayM4_SetDecCallBack(int nPort, DecCBFun dcbf);

        /// <summary>
        /// 开始播放，输入流，播放，解码，显示 
        /// 只有调用这个函数之后，解码器才开始解码并显示，否则不做解码，而且输入码流全部被自动丢弃。
        /// </summary>
        [DllImport("PlayCtrl.dll")]
        public static extern bool PlayM4_Play(int nPort, IntPtr hWnd);

        /// <summary>
        /// 输入码流到播放库的缓冲 
        /// 输入缓冲的大小可能总是比要求的小，这样播放库内部的送码率过程就可以简单（固定大小read），因此需要调用者判断缓冲区大小，缓冲区可用大小，循环送入。
        /// </summary>
        [DllImport("PlayCtrl.dll")]
        public static extern bool PlayM4_InputData(int nPort, IntPtr pBuf, uint nSize);

        /// <summary>
        /// 停止播放 
        /// 最好不要关闭码流，播放器播放时保持码流打开，这样资源都不用释放并可以快速播放，如果关闭码流进入的话需要重新分配资源，调入文件头信息。
        /// </summary>
        [DllImport("PlayCtrl.dll")]
        public static extern bool PlayM4_Stop(int nPort);

        /// <summary>
        /// 关闭码流 
        /// 不要关闭码流，播放器播放时保持码流打开，这样资源都不用释放并可以快速播放，如果关闭码流进入的话需要重新分配资源，调入文件头信息。
        /// </summary>
        /// <param name="nPort">播放库的播放通道号</param>
        /// <returns>TRUE表示成功，FALSE表示失败，没有打开码流会失败，通道号超出范围会失败</returns>
        [DllImport("PlayCtrl.dll")]
        public static extern bool PlayM4_CloseStream(int nPort);

        /// <summary>
        /// 用来打开一个本地录像文件，如果打开成功，就可以对这个文件进行播放等操作
        /// </summary>
        /// <param name="nPort">端口号</param>
        /// <param name="sFileName">需要打开的文件名称（目前最大支持565M</param>
        /// <returns>成功返回TRUE失败返回FALSE</returns>
        [DllImport("PlayCtrl.dll")]
        public static extern bool PlayM4_OpenFile(int nPort, string sFileName);

        /// <summary>
        /// 关闭文件 
        /// 文件播放结束以后，必须调用此接口以释放资源。
        /// </summary>
        /// <param name="nPort">端口号</param>
        /// <returns>成功返回TRUE，失败返回FALSE</returns>
        [DllImport("PlayCtrl.dll")]
        public static extern bool PlayM4_CloseFile(int nPort);

        /// <summary>
        /// 本地文件暂停播放 
        /// 可以调用此接口实现暂停播放，每调用一次具有暂停和继续播放的双重功能，声音文件不能暂停播放
        /// </summary>
        /// <param name="nPause">暂停播放（1）继续播放（0） </param>
        [DllImport("PlayCtrl.dll")]
        public static extern bool PlayM4_Pause(int nPort, bool nPause);

        /// <summary>
        /// 本地文件加速播放 
        /// 速度逐级加快
        /// </summary>
        [DllImport("PlayCtrl.dll")]
        public static extern bool PlayM4_Fast(int nPort);

        /// <summary>
        /// 速度逐级减慢
        /// </summary>
        [DllImport("PlayCtrl.dll")]
        public static extern bool PlayM4_Slow(int nPort);

        /// <summary>
        /// 拖动文件的播放的进度
        /// </summary>
        /// <param name="nPort">端口号</param>
        /// <param name="fRelativePos">相对文件头的位置（0--1.0）</param>
        /// <returns>成功返回TRUE，失败返回FALSE</returns>
        [DllImport("PlayCtrl.dll")]
        public static extern bool PlayM4_SetPlayPos(int nPort, float fRelativePos);

        /// <summary>
        /// 得到文件的播放的进度 
        /// 注释信息：音频文件，以及速度是很快或者很慢时进度不准确
        /// </summary>
        /// <param name="nPort">端口号</param>
        /// <returns>返回当前已经播放的位置</returns>
        [DllImport("PlayCtrl.dll")]
        public static extern float PlayM4_GetPlayPos(int nPort);

        /// <summary>
        /// 单帧播放
        /// </summary>
        /// <param name="nPort">端口号</param>
        /// <returns>成功返回TRUE，失败返回FALSE</returns>
        [DllImport("PlayCtrl.dll")]
        public static extern bool PlayM4_OneByOne(int nPort);

        /// <summary>
        /// 得到文件的总帧数，作为连续播放的速度参考
        /// </summary>
        /// <param name="nPort">播放库的端口号</param>
        /// <returns>文件总帧数</returns>
        [DllImport("PlayCtrl.dll")]
        public static extern int PlayM4_GetFileTotalFrames(int nPort);

        /// <summary>
        /// 得到文件当前的帧率
        /// </summary>
        /// <param name="nPort">播放库的端口号</param>
        /// <returns>当前帧率</returns>
        [DllImport("PlayCtrl.dll")]
        public static extern uint PlayM4_GetCurrentFrameRate(int nPort);

        /// <summary>
        /// 上一帧播放
        /// </summary>
        /// <param name="nPort">端口号</param>
        /// <returns>成功返回TRUE，失败返回FALSE</returns>
        [DllImport("PlayCtrl.dll")]
        public static extern bool PlayM4_OneByOneBack(int nPort);

        /// <summary>
        /// 得到文件的总时间
        /// </summary>
        /// <param name="nPort">播放库的端口号</param>
        /// <returns>文件的总时间（单位为毫秒）</returns>
        [DllImport("PlayCtrl.dll")]
        public static extern int PlayM4_GetFileTime(int nPort);

        /// <summary>
        /// 得到文件已经播放的时间
        /// </summary>
        /// <param name="nPort">播放库的端口号</param>
        /// <returns>已经播放时间</returns>
        [DllImport("PlayCtrl.dll")]
        public static extern uint PlayM4_GetPlayedTimeEx(int nPort);

        /// <summary>
        /// 设置当前帧在文件中的位置
        /// </summary>
        /// <param name="nPort">播放库的端口号</param>
        /// <param name="nFrameNum">帧序号</param>
        [DllImport("PlayCtrl.dll")]
        public static extern bool PlayM4_SetCurrentFrameNum(int nPort, int nFrameNum);

        /// <summary>
        /// 设置文件播放的时间
        /// </summary>
        /// <param name="nPort">播放库的端口</param>
        /// <param name="nTime">单位为ms，从文件开头起算</param>
        [DllImport("PlayCtrl.dll")]
        public static extern bool PlayM4_SetPlayedTimeEx(int nPort, int nTime);

        /// <summary>
        /// 得到文件的头部大小
        /// </summary>
        /// <returns>播放库所需要的头部的长度</returns>
        [DllImport("PlayCtrl.dll")]
        public static extern uint PlayM4_GetFileHeadLength();

        /// <summary>
        /// 得到当前的播放帧
        /// </summary>
        /// <param name="nPort">播放库的端口号</param>
        /// <returns>文件的当前帧号</returns>
        [DllImport("PlayCtrl.dll")]
        public static extern uint PlayM4_GetCurrentFrameNum(int nPort);

        /// <summary>
        /// 文件播放进度的回调函数
        /// </summary>
        /// <param name="nPort">播放库的端口号</param>
        /// <param name="nUser">nUser用户回调类型的一个标志参数</param>
        public delegate void FileRefDone(int nPort, ushort nUser);

        /// <summary>
        /// 设置文件播放进度的回调函数
        /// </summary>
        /// <param name="nPort">播放库的端口号</param>
        /// <param name="frd">frd用户设置的一个回调函数的入口地址</param>
        /// <param name="nUser">nUser用户回调类型的一个标志参数</param>
        [DllImport("PlayCtrl.dll")]
        public static extern bool PlayM4_SetFileRefCallBack(int nPort, FileRefDone frd, ushort nUser);

        /// <summary>
        /// 获取一帧画面数据
        /// </summary>
        /// <param name="nPort">播放库的端口号</param>
        /// <param name="pBuffer">数据指针</param>
        /// <param name="pSize">数据大小</param>
        [DllImport("PlayCtrl.dll")]
        public static extern bool PlayM4_GetRefValue(int nPort, IntPtr pBuffer, ref ushort pSize);

        /// <summary>
        /// 设置一帧画面数据
        /// </summary>
        /// <param name="nPort">播放库的端口号</param>
        /// <param name="pBuffer">输入存放参考值</param>
        /// <param name="nSize">输入存放参考值</param>
        [DllImport("PlayCtrl.dll")]
        public static extern bool PlayM4_SetRefValue(int nPort, IntPtr pBuffer, ushort nSize);

        /// <summary>
        /// 设置文件播放结束的消息
        /// </summary>
        /// <param name="nPort">播放库的端口</param>
        /// <param name="hWnd">hWnd需要向其发送消息的窗口ID</param>
        /// <param name="nMsg">nMsg消息</param>
        /// <returns>成功返回TRUE失败返回FALSE</returns>
        [DllImport("PlayCtrl.dll")]
        public static extern bool PlayM4_SetFileEndMsg(int nPort, IntPtr hWnd, uint nMsg);

        /// <summary>
        /// This is called with a GDI device context on each displayed frame. nUser is the value
        /// given at registration.
        /// </summary>
        public delegate void DrawFun(int nPort, IntPtr hDc, int nUser);
        /// <summary>
        /// 给播放库的端口号的播放通道设置画图的回调函数，播放库的画图模式是GDI，播放库在显示视频的时候，发送一个用户自定义的消息， 如果用户需要在上面叠加画面，可以在调用PlayM4_Play之前调用这个函数来设置
        /// </summary>
        /// <param name="nPort">播放库的端口号</param>
        /// <param name="df">用户设置的一个回调函数的入口地址</param>
        /// <param name="nUser">用户回调类型中的一个标志参数</param>
        [DllImport("PlayCtrl.dll")]
        public static extern bool PlayM4_RigisterDrawFun(int nPort, DrawFun df, int nUser);

        /// <summary>
        /// The fields are laid out sequentially, so their order and int sizes must match the native
        /// frame header. Do not reorder or add fields.
        /// </summary>
        public struct FRAME_INFO
        {
            public int nWidth; /// 画面宽，单位像素。如果是音频数据则为0 
            public int nHeight; /// 画面高，单位像素。如果是音频数据则为0 
            public int nStamp; /// 时标信息，单位毫秒
            public int nType; /// 数据类型，T_AUDIO16, T_RGB32, T_YV12 
            public int nFrameRate; /// 编码时产生的图像帧率
        }
    }
}
