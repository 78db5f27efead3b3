/*
 * Declares managed bindings for the native library's session-level API. It covers creating and
 * ending a context, detecting and selecting grabbers and cameras, starting and stopping
 * acquisition, managing the frame buffer, reading raw or processed images, and adding or removing
 * image-processing pipelines. init is the only declaration that takes no IntPtr, and every other
 * one takes an IntPtr context first. addImageProcessing returns an int, and that int is the kind
 * of processingId that removeImageProcessing and the FliImageProcessing calls take alongside the
 * context. Text crosses the boundary as ANSI copies of String arguments going in and as
 * caller-supplied Byte[] buffers with explicit sizes coming out.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal class FliSdk
{
    /// <summary>
    /// The enum is marshalled as its underlying int, with values fixed by declaration order:
    /// undefined is 0 and each following member is one more, up to 8 for the last. Inserting or
    /// reordering members shifts those numbers and changes how getCurrentCameraModel's result is
    /// read.
    /// </summary>
    public enum CameraModel
    {
        undefined,
        C_Red1,
        C_Red2,
        C_Red2_ER,
        C_Red3,
        C_Red3_OEM,
        C_Blue1,
        Ocam2k,
        Ocam2s
    };
    /// <summary>
    /// The returned IntPtr is opaque to managed code. It is not wrapped in a SafeHandle or tracked
    /// by the garbage collector, so nothing here releases it automatically.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_init_V2")]
    public static extern IntPtr init();

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_exit_V2")]
    public static extern void exit(IntPtr context);

    /* ********************* */
    /* * Detect camera API * */
    /* ********************* */
    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_detectGrabbers_V2")]
    public static extern void detectGrabbers(IntPtr context, Byte[] listOfGrabbers, int size);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_getDetectedGrabbers_V2")]
    public static extern void getDetectedGrabbers(IntPtr context, Byte[] listOfGrabbers, int size);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_detectCameras_V2")]
    public static extern void detectCameras(IntPtr context, Byte[] listOfCameras, int size);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_getDetectedCameras_V2")]
    public static extern void getDetectedCameras(IntPtr context, Byte[] listOfCameras, int size);

    /// <summary>
    /// grabberName is sent as a zero-terminated ANSI copy, and the bool result is read as a 4-byte
    /// BOOL, where any nonzero value means true.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_setGrabber_V2")]
    public static extern bool setGrabber(IntPtr context, String grabberName);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_setCamera_V2")]
    public static extern bool setCamera(IntPtr context, String cameraName);

    /// <summary>
    /// This combines both patterns: the name is written into the pinned cameraName buffer bounded
    /// by size, while the return value is a separate 4-byte BOOL.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_getCurrentCameraName_V2")]
    public static extern bool getCurrentCameraName(IntPtr context, Byte[] cameraName, int size);

    /* ********************* */
    /* * Settings API * */
    /* ********************* */
    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_setMode_V2")]
    public static extern void setMode(IntPtr context);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_setImageDimension_V2")]
    public static extern void setImageDimension(IntPtr context, int width, int height);

    /* ********************** */
    /* * Grab Image API * */
    /* ********************** */
    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_update_V2")]
    public static extern bool update(IntPtr context);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_start_V2")]
    public static extern bool start(IntPtr context);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_stop_V2")]
    public static extern bool stop(IntPtr context);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_isStarted_V2")]
    public static extern bool isStarted(IntPtr context);

    /// <summary>
    /// The native int result is cast to CameraModel without a range check, so a value outside 0 to
    /// 8 yields an unnamed enum value rather than an exception; Enum.IsDefined can detect that
    /// case.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_getCurrentCameraModel_V2")]
    public static extern CameraModel getCurrentCameraModel(IntPtr context);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_getCameraModelAsString_V2")]
    public static extern void getCameraModelAsString(IntPtr context, Byte[] model, int size);

    /* ******************* */
    /* * GrabN Image API * */
    /* ******************* */
    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_enableGrabN_V2")]
    public static extern bool enableGrabN(IntPtr context, int nbFrames);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_disableGrabN_V2")]
    public static extern bool disableGrabN(IntPtr context);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_isGrabNEnabled_V2")]
    public static extern bool isGrabNEnabled(IntPtr context);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_isGrabNFinished_V2")]
    public static extern bool isGrabNFinished(IntPtr context);

    /* ********************* */
    /* * Get Raw Image API * */
    /* ********************* */
    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_getRawImage_V2")]
    public static extern IntPtr getRawImage(IntPtr context, int index);

    /* ************************* */
    /* * Display Raw Image API * */
    /* ************************* */
    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_display8bImage_V2")]
    public static extern void display8bImage(IntPtr context, IntPtr image, String windowName);

    /// <summary>
    /// image is forwarded as a bare address, windowName as an ANSI copy, and unsignedPixels as a
    /// 4-byte BOOL.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_display16bImage_V2")]
    public static extern void display16bImage(IntPtr context, IntPtr image, String windowName, bool unsignedPixels);

    /* ********************* */
    /* * log mechanics API * */
    /* ********************* */
    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_initLog_V2")]
    public static extern void initLog(IntPtr context, String appName);

    /* ********************** */
    /* * Streamtest Service * */
    /* ********************** */
    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_getFps_V2")]
    public static extern Int32 getFps(IntPtr context);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_getBufferFilling_V2")]
    public static extern Int32 getBufferFilling(IntPtr context);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_setBufferSizeInImages_V2")]
    public static extern void setBufferSizeInImages(IntPtr context, int nbImages);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_setBufferSize_V2")]
    public static extern void setBufferSize(IntPtr context, int sizeMo);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_getBufferSize_V2")]
    public static extern int getBufferSize(IntPtr context);

    /// <summary>
    /// buffer is passed as a bare address, so the memory behind it must stay allocated and unmoved
    /// for the whole call. A managed array needs pinning, or a copy into Marshal.AllocHGlobal
    /// memory, before its address can be used here.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_loadBufferRaw_V2")]
    public static extern bool loadBufferRaw(IntPtr context, IntPtr buffer, int nbImages);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_resetBuffer_V2")]
    public static extern void resetBuffer(IntPtr context);

    /// <summary>
    /// path is converted to ANSI, so characters outside the current code page are best-fit mapped
    /// or replaced, and such a path may not name the intended file. startIndex and endIndex are
    /// matched by position only.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_saveBuffer_V2")]
    public static extern bool saveBuffer(IntPtr context, string path, int startIndex, int endIndex);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_getImagesCapacity_V2")]
    public static extern int getImagesCapacity(IntPtr context);

    /* ********************* */
    /* * Image Processing * */
    /* ********************* */
    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_getProcessedImage_V2")]
    public static extern IntPtr getProcessedImage(IntPtr context, int index);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_getProcessedImage16b_V2")]
    public static extern IntPtr getProcessedImage16b(IntPtr context, int index);

    /// <summary>
    /// Both ints are passed by address and written back. For example, after int w = 0, h = 0;
    /// getCurrentImageDimension(ctx, ref w, ref h); the caller reads whatever values the native
    /// side stored.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_getCurrentImageDimension_V2")]
    public static extern void getCurrentImageDimension(IntPtr context, ref int width, ref int height);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_setFpsTrigger_V2")]
    public static extern void setFpsTrigger(IntPtr context, int fps);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_isCredOne_V2")]
    public static extern bool isCredOne(IntPtr context);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_isCredTwo_V2")]
    public static extern bool isCredTwo(IntPtr context);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_isCredTwoLite_V2")]
    public static extern bool isCredTwoLite(IntPtr context);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_isCredThree_V2")]
    public static extern bool isCredThree(IntPtr context);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_isCblueOne_V2")]
    public static extern bool isCblueOne(IntPtr context);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_isCblueTwo_V2")]
    public static extern bool isCblueTwo(IntPtr context);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_isCred_V2")]
    public static extern bool isCred(IntPtr context);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_isCblueSfnc_V2")]
    public static extern bool isCblueSfnc(IntPtr context);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_isOcam2k_V2")]
    public static extern bool isOcam2k(IntPtr context);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_isOcam2s_V2")]
    public static extern bool isOcam2s(IntPtr context);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_isSerialCamera_V2")]
    public static extern bool isSerialCamera(IntPtr context);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_forceCurrentCameraModel_V2")]
    public static extern void forceCurrentCameraModel(IntPtr context);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_setNbImagesPerBuffer_V2")]
    public static extern void setNbImagesPerBuffer(IntPtr context, int nbImages);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_isUnsignedPixel_V2")]
    public static extern bool isUnsignedPixel(IntPtr context);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_isMono8Pixel_V2")]
    public static extern bool isMono8Pixel(IntPtr context);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_enableUnsignedPixel_V2")]
    public static extern void enableUnsignedPixel(IntPtr context, bool enable);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_enableRingBuffer_V2")]
    public static extern void enableRingBuffer(IntPtr context, bool enable);
    
    /// <summary>
    /// The two buffers are independent, each pinned and bounded by its own size argument, so each
    /// must be paired with its own array's length.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_getAvailableSaveFormats_V2")]
    public static extern void getAvailableSaveFormats(IntPtr context, byte[] fullName, int fullNameSize, byte[] extension, int extensionSize);
    
    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_getNbCountError_V2")]
    public static extern int getNbCountError(IntPtr context);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_getOcamFrameNumber_V2")]
    public static extern int getOcamFrameNumber(IntPtr context, int index);
    
    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_setOcamFrameNumberOffset_V2")]
    public static extern void setOcamFrameNumberOffset(IntPtr context, int offset);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_setBurstFilter_V2")]
    public static extern void setBurstFilter(IntPtr context, int id);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_getBurstFilter_V2")]
    public static extern int getBurstFilter(IntPtr context);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_enableSubstractMode_V2")]
    public static extern void enableSubstractMode(IntPtr context, bool enable);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_enableFowlerProcessing_V2")]
    public static extern void enableFowlerProcessing(IntPtr context, bool enable);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_setFowlerOffset_V2")]
    public static extern void setFowlerOffset(IntPtr context, int offset);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_enableFollowUpTheRamp_V2")]
    public static extern void enableFollowUpTheRamp(IntPtr context, bool enable);

    /// <summary>
    /// The three strings are each sent as ANSI copies that live only for the call. cameraName is an
    /// output buffer bounded by size, as in getCurrentCameraName, and the bool result is a 4-byte
    /// BOOL.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_addEthernetCamera_V2")]
    public static extern bool addEthernetCamera(IntPtr context, string ip, string userName, string sshPassword, Byte[] cameraName, int size);

    /// <summary>
    /// The returned int is the processingId form that FliImageProcessing calls and
    /// removeImageProcessing take next to the context.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_addImageProcessing_V2")]
    public static extern int addImageProcessing(IntPtr context);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_removeImageProcessing_V2")]
    public static extern void removeImageProcessing(IntPtr context, int processingId);

    /// <summary>
    /// image is a ref int, as in the 16b and raw variants, so the native side receives its address.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_getProcessedImage_lv_V2")]
    public static extern void getProcessedImage_lv(IntPtr context, int index, ref int image);

    /// <summary>
    /// The address passed for image refers to a single 4-byte managed int that is pinned only for
    /// the call. The native side therefore has four bytes of storage behind it and cannot keep the
    /// pointer afterwards.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_getProcessedImage16b_lv_V2")]
    public static extern void getProcessedImage16b_lv(IntPtr context, int index, ref int image);

    /// <summary>
    /// This follows the same single-int address pattern as the processed-image variants above.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliSdk_getRawImage_lv_V2")]
    public static extern void getRawImage_lv(IntPtr context, int index, ref int image);
}
