// Stand-in del Canon EDSDK (libreria nativa di un dispositivo, qui non disponibile): solo i membri
// che CanonSdkService chiama. Non trova nessuna fotocamera: l'elenco delle fotocamere e' vuoto e
// ogni chiamata che ne richiede una risponde EDS_ERR_DEVICE_NOT_FOUND.
namespace EDSDKLib;

/// <summary>
/// Imitates the EDSDK calls the program makes, with no device behind them. Only EdsInitializeSDK,
/// EdsTerminateSDK, EdsRelease, EdsGetCameraList and EdsGetChildCount return EDS_ERR_OK. Every
/// other call returns EDS_ERR_DEVICE_NOT_FOUND and leaves its out-parameters at zero or default.
/// The real SDK fills these from a connected camera.
/// </summary>
public static class EDSDK
{
    public const uint EDS_ERR_OK = 0;
    public const uint EDS_ERR_DEVICE_NOT_FOUND = 0x80;
    public const uint EDS_ERR_DEVICE_BUSY = 0x81;

    public const uint ObjectEvent_All = 0x200;
    public const uint ObjectEvent_DirItemRequestTransfer = 0x208;
    public const uint StateEvent_All = 0x300;
    public const uint StateEvent_WillSoonShutDown = 0x303;
    public const uint PropertyEvent_All = 0x100;

    public const uint PropertyID_AEMode = 0x400;
    public const uint PropertyID_ISOSpeed = 0x402;
    public const uint PropertyID_Av = 0x405;
    public const uint PropertyID_Tv = 0x406;
    public const uint PropertyID_ExposureCompensation = 0x407;
    public const uint PropertyID_WhiteBalance = 0x106;
    public const uint PropertyID_SaveTo = 0x10B;
    public const uint PropertyID_Evf_OutputDevice = 0x500;
    public const int EvfOutputDevice_PC = 2;

    public const uint CameraCommand_TakePicture = 0x0;
    public const uint CameraCommand_PressShutterButton = 0x4;

    public enum EdsShutterButton
    {
        CameraCommand_ShutterButton_OFF = 0,
        CameraCommand_ShutterButton_Completely = 3,
        CameraCommand_ShutterButton_Completely_NonAF = 0x10003,
    }

    public enum EdsFileCreateDisposition { CreateNew, CreateAlways, OpenExisting, OpenAlways, TruncateExisting }

    public enum EdsAccess { Read, Write, ReadWrite }

    public delegate uint EdsObjectEventHandler(uint inEvent, nint inRef, nint inContext);
    public delegate uint EdsStateEventHandler(uint inEvent, uint inParameter, nint inContext);
    public delegate uint EdsPropertyEventHandler(uint inEvent, uint inPropertyID, uint inParam, nint inContext);

    public struct EdsDirectoryItemInfo
    {
        public ulong Size;
        public string szFileName;
    }

    public struct EdsDeviceInfo
    {
        public string szDeviceDescription;
    }

    public struct EdsPropertyDesc
    {
        public int NumElements;
        public int[] PropDesc;
    }

    public struct EdsCapacity
    {
        public int NumberOfFreeClusters;
        public int BytesPerSector;
        public int Reset;
    }

    public static uint EdsInitializeSDK() => EDS_ERR_OK;
    public static uint EdsTerminateSDK() => EDS_ERR_OK;
    public static uint EdsRelease(nint inRef) => EDS_ERR_OK;

    // Un elenco vuoto: nessuna fotocamera collegata.
    public static uint EdsGetCameraList(out nint outCameraListRef) { outCameraListRef = 1; return EDS_ERR_OK; }
    /// <summary>
    /// The count is 0 whatever reference is passed, whereas the real SDK counts the connected
    /// cameras, so no index is ever valid for EdsGetChildAtIndex.
    /// </summary>
    public static uint EdsGetChildCount(nint inRef, out int outCount) { outCount = 0; return EDS_ERR_OK; }

    public static uint EdsGetChildAtIndex(nint inRef, int inIndex, out nint outRef) { outRef = 0; return EDS_ERR_DEVICE_NOT_FOUND; }
    public static uint EdsGetDeviceInfo(nint inCameraRef, out EdsDeviceInfo outDeviceInfo) { outDeviceInfo = default; return EDS_ERR_DEVICE_NOT_FOUND; }
    public static uint EdsOpenSession(nint inCameraRef) => EDS_ERR_DEVICE_NOT_FOUND;
    public static uint EdsCloseSession(nint inCameraRef) => EDS_ERR_DEVICE_NOT_FOUND;
    public static uint EdsSetObjectEventHandler(nint inCameraRef, uint inEvent, EdsObjectEventHandler inHandler, nint inContext) => EDS_ERR_DEVICE_NOT_FOUND;
    public static uint EdsSetCameraStateEventHandler(nint inCameraRef, uint inEvent, EdsStateEventHandler inHandler, nint inContext) => EDS_ERR_DEVICE_NOT_FOUND;
    public static uint EdsSetPropertyEventHandler(nint inCameraRef, uint inEvent, EdsPropertyEventHandler inHandler, nint inContext) => EDS_ERR_DEVICE_NOT_FOUND;
    public static uint EdsGetPropertyData(nint inRef, uint inPropertyID, int inParam, out uint outPropertyData) { outPropertyData = 0; return EDS_ERR_DEVICE_NOT_FOUND; }
    public static uint EdsGetPropertyDesc(nint inRef, uint inPropertyID, out EdsPropertyDesc outPropertyDesc) { outPropertyDesc = default; return EDS_ERR_DEVICE_NOT_FOUND; }
    public static uint EdsSetPropertyData(nint inRef, uint inPropertyID, int inParam, int inPropertySize, object inPropertyData) => EDS_ERR_DEVICE_NOT_FOUND;
    public static uint EdsSetCapacity(nint inCameraRef, EdsCapacity inCapacity) => EDS_ERR_DEVICE_NOT_FOUND;
    public static uint EdsSendCommand(nint inCameraRef, uint inCommand, int inParam) => EDS_ERR_DEVICE_NOT_FOUND;
    public static uint EdsGetDirectoryItemInfo(nint inDirItemRef, out EdsDirectoryItemInfo outDirItemInfo) { outDirItemInfo = default; return EDS_ERR_DEVICE_NOT_FOUND; }
    public static uint EdsCreateFileStream(string inFileName, EdsFileCreateDisposition inCreateDisposition, EdsAccess inDesiredAccess, out nint outStream) { outStream = 0; return EDS_ERR_DEVICE_NOT_FOUND; }
    public static uint EdsDownload(nint inDirItemRef, ulong inReadSize, nint outStream) => EDS_ERR_DEVICE_NOT_FOUND;
    public static uint EdsDownloadComplete(nint inDirItemRef) => EDS_ERR_DEVICE_NOT_FOUND;
    public static uint EdsCreateMemoryStream(ulong inBufferSize, out nint outStream) { outStream = 0; return EDS_ERR_DEVICE_NOT_FOUND; }
    public static uint EdsCreateEvfImageRef(nint inStreamRef, out nint outEvfImageRef) { outEvfImageRef = 0; return EDS_ERR_DEVICE_NOT_FOUND; }
    public static uint EdsDownloadEvfImage(nint inCameraRef, nint inEvfImageRef) => EDS_ERR_DEVICE_NOT_FOUND;
    public static uint EdsGetLength(nint inStreamRef, out ulong outLength) { outLength = 0; return EDS_ERR_DEVICE_NOT_FOUND; }
    public static uint EdsGetPointer(nint inStreamRef, out IntPtr outPointer) { outPointer = IntPtr.Zero; return EDS_ERR_DEVICE_NOT_FOUND; }
}
