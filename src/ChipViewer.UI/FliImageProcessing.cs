/*
 * Declares managed entry points into the native library named by FliSdkDir.DIR for configuring and
 * querying one image-processing pipeline. Every call passes an opaque IntPtr context and an int
 * processingId. The class holds no fields, so whatever state the settings build up lives behind
 * that context and id. Setters push display, clipping, filtering, tone-mapping, flip and bad-pixel
 * settings, and getters return statistics by value or histograms and images as raw pointers. The
 * runtime loads the library and binds each export lazily, on the first call of that method. A
 * missing library or symbol therefore shows up only then, as DllNotFoundException or
 * EntryPointNotFoundException.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
/*********************/
/**                 **/
/**     Windows     **/
/**                 **/
/*********************/

internal class FliImageProcessing
{
    /// <summary>
    /// No MarshalAs narrows the bool arguments here and below, so each goes to native code as a
    /// 4-byte BOOL, with true sent as 1 and false as 0.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_enableIndependentMode_V2")]
    public static extern void enableIndependentMode(IntPtr context, int processingId, bool enable);

    /// <summary>
    /// A bool result is read as a 4-byte BOOL, so any nonzero value from the native function
    /// becomes true; for example, a returned 2 reads as true.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_isIndependent_V2")]
    public static extern bool isIndependent(IntPtr context, int processingId);

    /// <summary>
    /// Both the image argument and the result are bare pointers, and the marshaller neither copies
    /// nor frees the memory behind them. Reading pixels from the result needs Marshal.Copy or
    /// unsafe code, with the width, height and element size supplied by the caller.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_getProcessedImage_V2")]
    public static extern IntPtr getProcessedImage(IntPtr context, int processingId, IntPtr image);

    /// <summary>
    /// Byte[] is blittable, so the array is pinned and passed as a pointer to its first element,
    /// and whatever native code writes lands directly in the caller's array. The native side cannot
    /// see the array's length, so size is its only bound; for example, pass new byte[512] with size
    /// 512, never a size larger than colormapList.Length.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_getColormapList_V2")]
    public static extern void getColormapList(IntPtr context, int processingId, Byte[] colormapList, Int32 size);

    /// <summary>
    /// With no CharSet given, the String is marshalled as a zero-terminated ANSI copy that lasts
    /// for the call. For example, "abc" arrives as the four bytes 'a', 'b', 'c', 0, and characters
    /// outside the ANSI code page are best-fit mapped or replaced.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setColorMap_V2")]
    public static extern void setColorMap(IntPtr context, int processingId, String colorMap);

    /// <summary>
    /// This follows the same pinned-buffer pattern as getColormapList: the native side writes into
    /// clippingList, bounded only by size.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_getClippingList_V2")]
    public static extern void getClippingList(IntPtr context, int processingId,  Byte[] clippingList, int size);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setClippingType_V2")]
    public static extern void setClippingType(IntPtr context, int processingId,  String  clipping);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setDimension_V2")]
    public static extern void setDimension(IntPtr context, int processingId,  int width, int height);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setGamma_V2")]
    public static extern void setGamma(IntPtr context, int processingId,  double gamma);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setRotationAngle_V2")]
    public static extern void setRotationAngle(IntPtr context, int processingId,  int angle);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_enableDisplayInfos_V2")]
    public static extern void enableDisplayInfos(IntPtr context, int processingId,  bool enable);

    /// <summary>
    /// Statistics come back by value as double, so no buffer or pointer handling is involved; the
    /// 16b and 8b pairs differ only in the export each one binds.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_getMean16b_V2")]
    public static extern double getMean16b(IntPtr context, int processingId);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_getSpatialStdDev16b_V2")]
    public static extern double getSpatialStdDev16b(IntPtr context, int processingId);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_getMean8b_V2")]
    public static extern double getMean8b(IntPtr context, int processingId);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_getSpatialStdDev8b_V2")]
    public static extern double getSpatialStdDev8b(IntPtr context, int processingId);

    /// <summary>
    /// This getter reports a double, but setClipBlack accepts only an int. Feeding a read value
    /// back therefore needs an explicit cast, which in C# truncates toward zero, so 12.7 becomes 12
    /// and -3.9 becomes -3. The same holds for the white pair.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_getClipBlack_V2")]
    public static extern double getClipBlack(IntPtr context, int processingId);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setClipBlack_V2")]
    public static extern void setClipBlack(IntPtr context, int processingId, int val);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_getClipWhite_V2")]
    public static extern double getClipWhite(IntPtr context, int processingId);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setClipWhite_V2")]
    public static extern void setClipWhite(IntPtr context, int processingId, int val);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_getMinVal_V2")]
    public static extern int getMinVal(IntPtr context, int processingId);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_getMaxVal_V2")]
    public static extern int getMaxVal(IntPtr context, int processingId);

    /// <summary>
    /// size is passed by reference, so the native function receives its address and any value it
    /// stores there is visible to the caller after return. The returned pointer is neither copied
    /// nor freed by the marshaller, and the signature states no element type, so copying from it
    /// depends on what the native side documents.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_getHistogram8b_V2")]
    public static extern IntPtr getHistogram8b(IntPtr context, int processingId, ref int size);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_getHistogram16b_V2")]
    public static extern IntPtr getHistogram16b(IntPtr context, int processingId, ref int size);

    /// <summary>
    /// This uses the same pattern as getHistogram8b: a reference size plus a bare pointer result
    /// that stays in native memory.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_getHistogram16bNegative_V2")]
    public static extern IntPtr getHistogram16bNegative(IntPtr context, int processingId, ref int size);

    /// <summary>
    /// Native code matches arguments by position only, so they must be given in x, y, width, height
    /// order. Swapped ints still compile and are silently read as the wrong fields.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_clip_V2")]
    public static extern void clip(IntPtr context, int processingId, int x, int y, int width, int height);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_enableAutoClip_V2")]
    public static extern void enableAutoClip(IntPtr context, int processingId,  bool enable);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_enableAutoExposure_V2")]
    public static extern void enableAutoExposure(IntPtr context, int processingId, bool enable);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_updateAutoExposureParam_V2")]
    public static extern void updateAutoExposureParam(IntPtr context, int processingId);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_enableFilters_V2")]
    public static extern void enableFilters(IntPtr context, int processingId, bool enable);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_getCoeffA_V2")]
    public static extern double getCoeffA(IntPtr context, int processingId);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_getCoeffB_V2")]
    public static extern double getCoeffB(IntPtr context, int processingId);

    /// <summary>
    /// The selection rectangle uses the same x, y, width, height order as clip, with the same
    /// position-only matching.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setStdDevAndMeanSelection_V2")]
    public static extern void setStdDevAndMeanSelection(IntPtr context, int processingId, int x, int y, int width, int height);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_enableDenoising_V2")]
    public static extern void enableDenoising(IntPtr context, int processingId,  bool enable);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setDenoisingH_V2")]
    public static extern void setDenoisingH(IntPtr context, int processingId);

    /// <summary>
    /// The window sizes go across as plain 32-bit ints with no managed-side check, so any range
    /// rule is applied, if at all, by the native side.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setDenoisingTemplateWindowSize_V2")]
    public static extern void setDenoisingTemplateWindowSize(IntPtr context, int processingId,  int val);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setDenoisingSearchWindowSize_V2")]
    public static extern void setDenoisingSearchWindowSize(IntPtr context, int processingId,  int val);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_enableSmoothImage_V2")]
    public static extern void enableSmoothImage(IntPtr context, int processingId,  bool enable);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_enableManualClippingCoeff_V2")]
    public static extern void enableManualClippingCoeff(IntPtr context, int processingId,  bool enable);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setClippingAlpha_V2")]
    public static extern void setClippingAlpha(IntPtr context, int processingId,  double alpha);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setClippingBeta_V2")]
    public static extern void setClippingBeta(IntPtr context, int processingId,  double beta);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_enableSharpen_V2")]
    public static extern void enableSharpen(IntPtr context, int processingId,  bool enable);

    /// <summary>
    /// Kernel width and height are separate ints in that order; no struct wraps them, so each call
    /// must pass both.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setSharpenKsize_V2")]
    public static extern void  setSharpenKsize(IntPtr context, int processingId,  int width, int height);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setSharpenSigmaX_V2")]
    public static extern void setSharpenSigmaX(IntPtr context, int processingId,  double val);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setSharpenSigmaY_V2")]
    public static extern void setSharpenSigmaY(IntPtr context, int processingId,  double val);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setSharpenAlpha_V2")]
    public static extern void  setSharpenAlpha(IntPtr context, int processingId,  double val);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setSharpenBeta_V2")]
    public static extern void  setSharpenBeta(IntPtr context, int processingId,  double val);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setSharpenGamma_V2")]
    public static extern void  setSharpenGamma(IntPtr context, int processingId,  double val);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_enableClahe_V2")]
    public static extern void enableClahe(IntPtr context, int processingId,  bool enable);

    /// <summary>
    /// The double goes across by value, with no range check on the managed side.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setClaheCliplimit_V2")]
    public static extern void setClaheCliplimit(IntPtr context, int processingId,  double limit);

    /// <summary>
    /// As with the sharpen kernel, the grid is given as width then height.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setClaheTileGridSize_V2")]
    public static extern void setClaheTileGridSize(IntPtr context, int processingId,  int width, int height);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_enableImagesAccumulation_V2")]
    public static extern void enableImagesAccumulation(IntPtr context, int processingId,  bool enable);

    /// <summary>
    /// The count is a 32-bit int passed unchanged; a negative or zero value reaches native code as
    /// is.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setNbImagesAccumulation_V2")]
    public static extern void setNbImagesAccumulation(IntPtr context, int processingId,  int val);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_flipVertically_V2")]
    public static extern void flipVertically(IntPtr context, int processingId);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_flipHorizontally_V2")]
    public static extern void flipHorizontally(IntPtr context, int processingId);

    /// <summary>
    /// Binding follows EntryPoint rather than the C# method name, so this method calls the export
    /// named in the attribute, and renaming the method leaves that binding unchanged. The result is
    /// read as a 4-byte BOOL.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_isFlippedHorizontally_V2")]
    public static extern bool isppedHorizontally(IntPtr context, int processingId);

    /// <summary>
    /// This binds through EntryPoint the same way as the horizontal query above, so the C# name
    /// plays no part in finding the export.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_isFlippedVertically_V2")]
    public static extern bool isppedVertically(IntPtr context, int processingId);

    /// <summary>
    /// The tone-mapping mode is chosen by which of the four setToneMapping exports is called, not
    /// by an argument; each one takes only the context and processingId.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setToneMappingNormal_V2")]
    public static extern void setToneMappingNormal(IntPtr context, int processingId);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setToneMappingDrago_V2")]
    public static extern void setToneMappingDrago(IntPtr context, int processingId);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setToneMappingReinhard_V2")]
    public static extern void setToneMappingReinhard(IntPtr context, int processingId);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setToneMappingMantiuk_V2")]
    public static extern void setToneMappingMantiuk(IntPtr context, int processingId);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setDragoGamma_V2")]
    public static extern void setDragoGamma(IntPtr context, int processingId);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setDragoSaturation_V2") ]
    public static extern void setDragoSaturation(IntPtr context, int processingId);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setDragoBias_V2") ]
    public static extern void setDragoBias(IntPtr context, int processingId);

    /// <summary>
    /// The multiplicator is the only value-bearing argument in the Drago group; the other Drago
    /// setters pass just the context and id.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setDragoMultiplicator_V2") ]
    public static extern void setDragoMultiplicator(IntPtr context, int processingId, int multiplicator);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setReinhardGamma_V2")]
    public static extern void setReinhardGamma(IntPtr context, int processingId);

    /// <summary>
    /// Like the Drago group, the Reinhard setters mostly take no value, and only intensity carries
    /// an int.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setReinhardIntensity_V2")]
    public static extern void setReinhardIntensity(IntPtr context, int processingId, int intensity);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setReinhardLightAdapt_V2")]
    public static extern void setReinhardLightAdapt(IntPtr context, int processingId);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setReinhardColorAdapt_V2")]
    public static extern void setReinhardColorAdapt(IntPtr context, int processingId);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setMantiukGamma_V2")]
    public static extern void setMantiukGamma(IntPtr context, int processingId);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setMantiukScale_V2")]
    public static extern void setMantiukScale(IntPtr context, int processingId);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setMantiukSaturation_V2")]
    public static extern void setMantiukSaturation(IntPtr context, int processingId);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setMantiukMultiplicator_V2")]
    public static extern void setMantiukMultiplicator(IntPtr context, int processingId, int multiplicator);

    /// <summary>
    /// carto is the bad-pixel map, an array of size elements, each marshalled as a 4-byte BOOL.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_setBadPixelsCarto_V2")]
    public static extern void setBadPixelsCarto(IntPtr context, int processingId, bool[] carto, int size);

    /// <summary>
    /// bool[] is not blittable, so setBadPixelsCarto receives a temporary native copy that exists
    /// only for that call. Editing the managed array afterwards therefore changes nothing on the
    /// native side until the array is passed again. The result of badPixelsCartoLoaded is read as a
    /// 4-byte BOOL.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_enableBadPixelsCarto_V2")]
    public static extern void enableBadPixelsCarto(IntPtr context, int processingId, bool enable);

    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_badPixelsCartoLoaded_V2")]
    public static extern bool badPixelsCartoLoaded(IntPtr context, int processingId);

    /// <summary>
    /// width and height go in by value and the result is a bare pointer, with the same no-copy,
    /// no-free handling as getProcessedImage.
    /// </summary>
    [DllImport(FliSdkDir.DIR, EntryPoint="FliImageProcessing_getColorMapImage_V2")]
    public static extern IntPtr getColorMapImage(IntPtr context, int processingId, int width, int height);
}
