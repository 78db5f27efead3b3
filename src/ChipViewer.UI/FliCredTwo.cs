/*
 * Declares managed entry points into the native FliSdk.dll so the program can read and change
 * settings of a camera-like device. Every call passes an opaque IntPtr context first and returns a
 * bool from the native function. Numeric and boolean readings come back through ref parameters.
 * Textual or variable-length readings are written into a byte array that the caller allocates and
 * sizes. Most settings are written by value, but mode-like settings are chosen by calling a
 * separate parameterless entry point per mode. No member creates, stores or releases the context,
 * so its lifetime is managed entirely by the caller.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Holds only static extern declarations with no fields or instance state, so it is never
/// instantiated in practice. It has no access modifier, which makes it internal to its assembly.
/// Each C# name binds to an EntryPoint string ending in _V2, and the linker looks up that exported
/// name, not the method name.
/// </summary>
class FliCredTwo 
{
	/* Attenzione a non mettere argomenti in più e/o in ordine non corretto,
	altrimenti i dati sullo stack possono venire sovrascritti ed il programma crashato */

	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getAllTemp_V2")]
	public static extern bool getAllTemp(IntPtr context, ref double mb, ref double fe, ref double pw, ref double sensor, ref double peltier, ref double heatsink);
	/// <summary>
	/// Getters share one pattern: the native side writes through each ref argument. C# requires the
	/// variable to be assigned before a ref call, so callers start from a placeholder such as 0.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getTint_V2")]
	public static extern bool getTint(IntPtr context, ref double tint);
	/// <summary>
	/// Three getters report tint limits: this one, getTintRange and getMaxTintItr. They are
	/// separate native calls and need not be read together.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getTintMax_V2")]
	public static extern bool getTintMax(IntPtr context, ref double tintMax);
	/// <summary>
	/// With no MarshalAs, a ref bool and a bool return are marshaled as a 4-byte Win32 BOOL by
	/// default, not as a single byte.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getAntiBloomingState_V2")]
	public static extern bool getAntiBloomingState(IntPtr context, ref bool enabled);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getBadPixelState_V2")]
	public static extern bool getBadPixelState(IntPtr context, ref bool enabled);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getTempSnakeSetPoint_V2")]
	public static extern bool getTempSnakeSetPoint(IntPtr context, ref double temp);
	/// <summary>
	/// Read-back counterpart of setNbReadWoReset. Both use int, so a value read here can be passed
	/// straight back.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getNbReadWoReset_V2")]
	public static extern bool getNbReadWoReset(IntPtr context, ref int nbread);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getRawImagesState_V2")]
	public static extern bool getRawImagesState(IntPtr context, ref bool enabled);
	/// <summary>
	/// Each single-sensor getter reads one temperature. getAllTemp fills motherboard, front end,
	/// power board, sensor, peltier and heatsink in one call, in that argument order; the snake
	/// temperature is read only by getTempSnake.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getTempFrontEnd_V2")]
	public static extern bool getTempFrontEnd(IntPtr context, ref double temp);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getTempMotherBoard_V2")]
	public static extern bool getTempMotherBoard(IntPtr context, ref double temp);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getTempPowerBoard_V2")]
	public static extern bool getTempPowerBoard(IntPtr context, ref double temp);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getTempHeatSink_V2")]
	public static extern bool getTempHeatSink(IntPtr context, ref double temp);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getTempPeltier_V2")]
	public static extern bool getTempPeltier(IntPtr context, ref double temp);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getTempSnake_V2")]
	public static extern bool getTempSnake(IntPtr context, ref double temp);
	/// <summary>
	/// The two ref values are filled in declared order, minimum then maximum. Swapping the local
	/// variables at the call site swaps the results silently.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getTintRange_V2")]
	public static extern bool getTintRange(IntPtr context, ref double tintMin, ref double tintMax);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getDarkOptimLevel_V2")]
	public static extern bool getDarkOptimLevel(IntPtr context, ref int level);

	/// <summary>
	/// A byte[] of a blittable type is pinned and passed as a pointer to its first element, so the
	/// native writes land directly in the caller's array. size tells the native side how many bytes
	/// it may write and must not exceed the array length. The caller turns the bytes into text
	/// itself.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getFanMode_V2")]
	public static extern bool getFanMode(IntPtr context, byte[] mode, int size);

	/// <summary>
	/// Exposure and polarity are read into byte buffers, but are set by choosing one of the
	/// parameterless entry points setExtSynchroExposureInternal/External and
	/// setExtSynchroPolarityInverted/Standard.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getExtSynchroExposure_V2")]
	public static extern bool getExtSynchroExposure(IntPtr context, byte[] exposure, int size);

	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getExtSynchroPolarity_V2")]
	public static extern bool getExtSynchroPolarity(IntPtr context, byte[] polarity, int size);

	/// <summary>
	/// Fan speed reads and writes as an int. Fan mode is read through getFanMode's buffer and set
	/// with setFanModeAutomatic or setFanModeManual.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getFanSpeed_V2")]
	public static extern bool getFanSpeed(IntPtr context, ref int speed);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getHdrState_V2")]
	public static extern bool getHdrState(IntPtr context, ref bool enabled);

	/// <summary>
	/// The calibration mode read here is set by choosing setHdrCalibrationC1, setHdrCalibrationC2
	/// or setHdrCalibrationOff.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getHdrCalibrationMode_V2")]
	public static extern bool getHdrCalibrationMode(IntPtr context, byte[] mode, int size);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getHdrExtendedState_V2")]
	public static extern bool getHdrExtendedState(IntPtr context, ref bool enabled);

	/// <summary>
	/// Fills a caller-sized buffer. Individual licenses are changed elsewhere in this class by
	/// passing a license name string to deleteLicense, disableLicense or enableLicense.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getLicenses_V2")]
	public static extern bool getLicenses(IntPtr context, byte[] licenses, int size);

	/// <summary>
	/// Limit values in this group are all doubles, except getNbFramesPerSwTrig, which fills an int.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getMaxFpsUsb_V2")]
	public static extern bool getMaxFpsUsb(IntPtr context, ref double maxFpsUsb);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getMaxSyncDelay_V2")]
	public static extern bool getMaxSyncDelay(IntPtr context, ref double maxSyncDelay);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getMinSyncDelay_V2")]
	public static extern bool getMinSyncDelay(IntPtr context, ref double minSyncDelay);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getMaxTintItr_V2")]
	public static extern bool getMaxTintItr(IntPtr context, ref double maxTintItr);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getVoltageVref_V2")]
	public static extern bool getVoltageVref(IntPtr context, ref double vref);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getMinFps_V2")]
	public static extern bool getMinFps(IntPtr context, ref double minFps);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getNbFramesPerSwTrig_V2")]
	public static extern bool getNbFramesPerSwTrig(IntPtr context, ref int nbFrames);

	/// <summary>
	/// The getter is spelled getTlsydel and the setter setTlsyDel. Searches for one spelling will
	/// miss the other.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getTlsydel_V2")]
	public static extern bool getTlsydel(IntPtr context, ref int val);
	/// <summary>
	/// Reads an int. It is written either by setPresetNumber, which takes an int, or by setPreset,
	/// which passes only the context.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getPreset_V2")]
	public static extern bool getPreset(IntPtr context, ref int preset);

	/// <summary>
	/// The boolean state getters in this group each pair with an enable entry point of the same
	/// stem, which takes a bool and serves for both switching on and off.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getRemoteMaintenanceState_V2")]
	public static extern bool getRemoteMaintenanceState(IntPtr context, ref bool enabled);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getSwSynchroState_V2")]
	public static extern bool getSwSynchroState(IntPtr context, ref bool enabled);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getTcdsAdjustState_V2")]
	public static extern bool getTcdsAdjustState(IntPtr context, ref bool enabled);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getTelnetState_V2")]
	public static extern bool getTelnetState(IntPtr context, ref bool enabled);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getTintGranularityState_V2")]
	public static extern bool getTintGranularityState(IntPtr context, ref bool enabled);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getVrefAdjustState_V2")]
	public static extern bool getVrefAdjustState(IntPtr context, ref bool enabled);

	/// <summary>
	/// Sync delay, its step and its min/max are all read as doubles, but setSyncDelay takes an int.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getStepSyncDelay_V2")]
	public static extern bool getStepSyncDelay(IntPtr context, ref double delay);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getSyncDelay_V2")]
	public static extern bool getSyncDelay(IntPtr context, ref double delay);

	/// <summary>
	/// Synchronization is read into a buffer and chosen with setSynchronizationCmos,
	/// setSynchronizationFullCmos or setSynchronizationLvds.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getSynchronization_V2")]
	public static extern bool getSynchronization(IntPtr context, byte[] synchro, int size);
	/// <summary>
	/// Each network getter fills its own buffer with its own size. Every call needs a separately
	/// sized array, and reusing one array overwrites the previous result.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getIpAlternateDns_V2")]
	public static extern bool getIpAlternateDns(IntPtr context, byte[] dns, int size);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getIpDns_V2")]
	public static extern bool getIpDns(IntPtr context, byte[] dns, int size);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getIpGateway_V2")]
	public static extern bool getIpGateway(IntPtr context, byte[] gateway, int size);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getIpMode_V2")]
	public static extern bool getIpMode(IntPtr context, byte[] mode, int size);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getIpNetmask_V2")]
	public static extern bool getIpNetmask(IntPtr context, byte[] netmask, int size);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getIpAddress_V2")]
	public static extern bool getIpAddress(IntPtr context, byte[] ip, int size);

	/// <summary>
	/// The string parameter is marshaled as a null-terminated ANSI string, the default CharSet for
	/// DllImport in C#. The native side selects the value by that name and writes it through the
	/// ref int.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getSnakeParam_V2")]
	public static extern bool getSnakeParam(IntPtr context, string parameter, ref int value);
	/// <summary>
	/// Six values are filled in order: external current, voltage and power, then internal current,
	/// voltage and power. getPowerExternalPeltier fills the first three alone.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getPowers_V2")]
	public static extern bool getPowers(IntPtr context, ref double extPeltierCurrent, ref double extPeltierVoltage, ref double extPeltierPower, ref double intPeltierCurrent, ref double intPeltierVoltage, ref double intPeltierPower);

	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getPowerExternalPeltier_V2")]
	public static extern bool getPowerExternalPeltier(IntPtr context, ref double current, ref double voltage, ref double power);
	/// <summary>
	/// Fills current, voltage and power in that order.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getPowerSensor_V2")]
	public static extern bool getPowerSensor(IntPtr context, ref double current, ref double voltage, ref double power);

	/// <summary>
	/// The buffer and its size come before the ref port, so the native side writes the address text
	/// into the array and the port number into the int in one call.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getUploadFirmwareConnectionInfo_V2")]
	public static extern bool getUploadFirmwareConnectionInfo(IntPtr context, byte[] ip, int size, ref int port);

	/// <summary>
	/// Conversion gain is read into a byte buffer but set as a string through setConversionGain.
	/// Callers convert between the two forms themselves.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getConversionGain_V2")]
	public static extern bool getConversionGain(IntPtr context, byte[] gain, int size);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getTintStep_V2")]
	public static extern bool getTintStep(IntPtr context, ref double step);

	/// <summary>
	/// The pattern is set with setImagePatternRamp, setImagePatternOff, or setImagePatternConstant,
	/// which also takes an int value.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getImagePattern_V2")]
	public static extern bool getImagePattern(IntPtr context, byte[] pattern, int size);
	
	/// <summary>
	/// Date and the three uptime readings each come back only as bytes in a caller-sized buffer.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getDate_V2")]
	public static extern bool getDate(IntPtr context, byte[] date, int size);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getUptime_V2")]
	public static extern bool getUptime(IntPtr context, byte[] uptime, int size);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getAccumulatedUptime_V2")]
	public static extern bool getAccumulatedUptime(IntPtr context, byte[] uptime, int size);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getTotalUptime_V2")]
	public static extern bool getTotalUptime(IntPtr context, byte[] uptime, int size);
	
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_getUnsignedPixelsState_V2")]
	public static extern bool getUnsignedPixelsState(IntPtr context, ref bool enabled);

	/// <summary>
	/// Setters pass their values by value, so nothing is written back. The bool result is the only
	/// feedback from the native call.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setTint_V2")]
	public static extern bool setTint(IntPtr context, double tint);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setConversionGain_V2")]
	public static extern bool setConversionGain(IntPtr context, string gain);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setNbReadWoReset_V2")]
	public static extern bool setNbReadWoReset(IntPtr context, int nbRead);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setNbFramesPerSwTrig_V2")]
	public static extern bool setNbFramesPerSwTrig(IntPtr context, int nbFrames);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setDarkOptimLevel_V2")]
	public static extern bool setDarkOptimLevel(IntPtr context, int level);
	/// <summary>
	/// Takes the temperature as a double, matching the doubles filled by the temperature getters.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setSensorTemp_V2")]
	public static extern bool setSensorTemp(IntPtr context, double temp);

	/// <summary>
	/// Parameterless setters choose a mode purely through which entry point is called. Choosing a
	/// mode means calling exactly one of the sibling functions.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setExtSynchroExposureInternal_V2")]
	public static extern bool setExtSynchroExposureInternal(IntPtr context);

	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setExtSynchroExposureExternal_V2")]
	public static extern bool setExtSynchroExposureExternal(IntPtr context);

	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setExtSynchroPolarityInverted_V2")]
	public static extern bool setExtSynchroPolarityInverted(IntPtr context);

	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setExtSynchroPolarityStandard_V2")]
	public static extern bool setExtSynchroPolarityStandard(IntPtr context);

	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setFanSpeed_V2")]
	public static extern bool setFanSpeed(IntPtr context, int speed);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setSyncDelay_V2")]
	public static extern bool setSyncDelay(IntPtr context, int delay);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setTlsyDel_V2")]
	public static extern bool setTlsyDel(IntPtr context, int val);

	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setVoltageVref_V2")]
	public static extern bool setVoltageVref(IntPtr context, double vref);

	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setFanModeAutomatic_V2")]
	public static extern bool setFanModeAutomatic(IntPtr context);

	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setFanModeManual_V2")]
	public static extern bool setFanModeManual(IntPtr context);

	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setHdrCalibrationC1_V2")]
	public static extern bool setHdrCalibrationC1(IntPtr context);

	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setHdrCalibrationC2_V2")]
	public static extern bool setHdrCalibrationC2(IntPtr context);

	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setHdrCalibrationOff_V2")]
	public static extern bool setHdrCalibrationOff(IntPtr context);

	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setSynchronizationCmos_V2")]
	public static extern bool setSynchronizationCmos(IntPtr context);

	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setSynchronizationFullCmos_V2")]
	public static extern bool setSynchronizationFullCmos(IntPtr context);

	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setSynchronizationLvds_V2")]
	public static extern bool setSynchronizationLvds(IntPtr context);
	/// <summary>
	/// Passes only the context. setPresetNumber is the variant that carries a number.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setPreset_V2")]
	public static extern bool setPreset(IntPtr context);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setPresetNumber_V2")]
	public static extern bool setPresetNumber(IntPtr context, int presetNumber);

	/// <summary>
	/// Counterpart of getSnakeParam. The parameter name is passed as an ANSI string and the value
	/// as an int by value.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setSnakeParam_V2")]
	public static extern bool setSnakeParam(IntPtr context, string parameter, int value);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setTempSnakeSetPoint_V2")]
	public static extern bool setTempSnakeSetPoint(IntPtr context, double temp);

	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setImagePatternRamp_V2")]
	public static extern bool setImagePatternRamp(IntPtr context);
	/// <summary>
	/// Unlike the ramp and off variants, this one carries an int that is passed through unchanged.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setImagePatternConstant_V2")]
	public static extern bool setImagePatternConstant(IntPtr context, int val);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_setImagePatternOff_V2")]
	public static extern bool setImagePatternOff(IntPtr context);

	/// <summary>
	/// Each enable call takes the wanted state as a bool, marshaled by default as a 4-byte BOOL.
	/// The matching get…State entry point reads it back.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_enableRawImages_V2")]
	public static extern bool enableRawImages(IntPtr context, bool enable);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_enableBadPixel_V2")]
	public static extern bool enableBadPixel(IntPtr context, bool enable);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_enableHdr_V2")]
	public static extern bool enableHdr(IntPtr context, bool enable);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_enableAntiBlooming_V2")]
	public static extern bool enableAntiBlooming(IntPtr context, bool enable);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_enableHdrExtended_V2")]
	public static extern bool enableHdrExtended(IntPtr context, bool enable);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_enableRemoteMaintenance_V2")]
	public static extern bool enableRemoteMaintenance(IntPtr context, bool enable);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_enableSwSynchro_V2")]
	public static extern bool enableSwSynchro(IntPtr context, bool enable);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_enableTcdsAdjust_V2")]
	public static extern bool enableTcdsAdjust(IntPtr context, bool enable);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_enableTintGranularity_V2")]
	public static extern bool enableTintGranularity(IntPtr context, bool enable);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_enableVrefAdjust_V2")]
	public static extern bool enableVrefAdjust(IntPtr context, bool enable);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_enableUnsignedPixels_V2")]
	public static extern bool enableUnsignedPixels(IntPtr context, bool enable);

	/// <summary>
	/// Passes only the context; what state the context is in afterwards is up to the native side.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_reboot_V2")]
	public static extern bool reboot(IntPtr context);

	/// <summary>
	/// Builds flat data for HDR channel C1 or C2 with no arguments beyond the context.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_buildFlatHdrC1_V2")]
	public static extern bool buildFlatHdrC1(IntPtr context);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_buildFlatHdrC2_V2")]
	public static extern bool buildFlatHdrC2(IntPtr context);

	/// <summary>
	/// URL and path strings are marshaled as ANSI. Characters outside the system code page may not
	/// reach the native side unchanged.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_sendBiasHdrC1FromUrl_V2")]
	public static extern bool sendBiasHdrC1FromUrl(IntPtr context, string url);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_sendBiasHdrC2FromUrl_V2")]
	public static extern bool sendBiasHdrC2FromUrl(IntPtr context, string url);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_sendFlatHdrC1FromUrl_V2")]
	public static extern bool sendFlatHdrC1FromUrl(IntPtr context, string url);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_sendFlatHdrC2FromUrl_V2")]
	public static extern bool sendFlatHdrC2FromUrl(IntPtr context, string url);

	/// <summary>
	/// File variants take a path that the native library opens, in contrast to the FromUrl variants
	/// above.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_sendBiasHdrC1File_V2")]
	public static extern bool sendBiasHdrC1File(IntPtr context, string filePath);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_sendBiasHdrC2File_V2")]
	public static extern bool sendBiasHdrC2File(IntPtr context, string filePath);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_sendFlatHdrC1File_V2")]
	public static extern bool sendFlatHdrC1File(IntPtr context, string filePath);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_sendFlatHdrC2File_V2")]
	public static extern bool sendFlatHdrC2File(IntPtr context, string filePath);

	/// <summary>
	/// The x-prefixed functions also take a single path each, and include plain bias and flat
	/// variants with no HDR channel.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_xSendBiasFile_V2")]
	public static extern bool xSendBiasFile(IntPtr context, string filePath);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_xSendBiasHdrC1File_V2")]
	public static extern bool xSendBiasHdrC1File(IntPtr context, string filePath);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_xSendBiasHdrC2File_V2")]
	public static extern bool xSendBiasHdrC2File(IntPtr context, string filePath);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_xSendFlatFile_V2")]
	public static extern bool xSendFlatFile(IntPtr context, string filePath);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_xSendFlatHdrC1File_V2")]
	public static extern bool xSendFlatHdrC1File(IntPtr context, string filePath);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_xSendFlatHdrC2File_V2")]
	public static extern bool xSendFlatHdrC2File(IntPtr context, string filePath);
	
	/// <summary>
	/// Path and name are two separate strings passed in that order. Swapping them still compiles
	/// because both have the same type.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_sendLicenseFile_V2")]
	public static extern bool sendLicenseFile(IntPtr context, string filePath, string fileName);

	/// <summary>
	/// License operations address a license by a name string.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_deleteLicense_V2")]
	public static extern bool deleteLicense(IntPtr context, string licenseName);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_disableLicense_V2")]
	public static extern bool disableLicense(IntPtr context, string licenseName);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_enableLicense_V2")]
	public static extern bool enableLicense(IntPtr context, string licenseName);

	/// <summary>
	/// Software trigger with no arguments. By name it relates to setNbFramesPerSwTrig and
	/// enableSwSynchro.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_softwareTrig_V2")]
	public static extern bool softwareTrig(IntPtr context);

	/// <summary>
	/// Start and stop are separate entry points, each taking only the context.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_startHttpServer_V2")]
	public static extern bool startHttpServer(IntPtr context);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_stopHttpServer_V2")]
	public static extern bool stopHttpServer(IntPtr context);
  
	/// <summary>
	/// Grabber start and stop are a parameterless pair, like the HTTP server calls.
	/// </summary>
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_startEthernetGrabber_V2")]
	public static extern bool startEthernetGrabber(IntPtr context);
	[DllImport("FliSdk.dll", EntryPoint="FliCredTwo_stopEthernetGrabber_V2")]
	public static extern bool stopEthernetGrabber(IntPtr context);
}
