using System.Runtime.InteropServices;

namespace Renbelia.Transport.J2534;

/// <summary>
/// P/Invoke surface for a J2534 pass-through library (<c>PassThru.dll</c>).
///
/// J2534 is a <b>C API</b>, not COM — the function set is documented in SAE J2534-1 and is
/// bound here directly. All functions use the <c>stdcall</c> convention and return an error
/// code: <c>0</c> on success, otherwise one of the <c>ERR_*</c> values from SAE J2534-1 (see
/// <see cref="J2534Error"/>).
///
/// The library is loaded only when this type is constructed, so machines without any
/// J2534 hardware never touch it — <see cref="J2534Registry"/> simply returns an
/// empty list in that case.
/// </summary>
public sealed class J2534Interop : IDisposable
{
    /// <summary>
    /// Zero only if never loaded; NativeLibrary.Load throws rather than returning zero, so a
    /// constructed instance always owns a live handle until Dispose frees it.
    /// </summary>
    private readonly IntPtr _library;

    private readonly DOpen _open;
    private readonly DClose _close;
    private readonly DConnect _connect;
    private readonly DDisconnect _disconnect;
    private readonly DReadMsgs _readMsgs;
    private readonly DWriteMsgs _writeMsgs;
    private readonly DStartMsgFilter _startMsgFilter;
    private readonly DIoctl _ioctl;

    // Optional: a library that does not export these still loads.
    private readonly DGetLastError? _getLastError;
    private readonly DReadVersion? _readVersion;

    private bool _disposed;

    /// <summary>Loads the PassThru DLL and resolves its exports.</summary>
    /// <exception cref="DllNotFoundException">The library could not be loaded.</exception>
    /// <exception cref="EntryPointNotFoundException">A required export is missing.</exception>
    public J2534Interop(string dllPath)
    {
        // Throws DllNotFoundException here, before any export is bound, so a wrong-bitness or
        // missing DLL never yields a half-built instance.
        _library = NativeLibrary.Load(dllPath);

        // Each required Bind throws EntryPointNotFoundException on a missing export; the library
        // handle loaded above is then freed here, since no instance exists to dispose it.
        try
        {
            _open = Bind<DOpen>("PassThruOpen");
            _close = Bind<DClose>("PassThruClose");
            _connect = Bind<DConnect>("PassThruConnect");
            _disconnect = Bind<DDisconnect>("PassThruDisconnect");
            _readMsgs = Bind<DReadMsgs>("PassThruReadMsgs");
            _writeMsgs = Bind<DWriteMsgs>("PassThruWriteMsgs");
            _startMsgFilter = Bind<DStartMsgFilter>("PassThruStartMsgFilter");
            _ioctl = Bind<DIoctl>("PassThruIoctl");
        }
        catch
        {
            NativeLibrary.Free(_library);
            throw;
        }

        // Optional exports resolve to null instead of throwing, so libraries lacking them still
        // load and the callers below return empty strings.
        _readVersion = TryBind<DReadVersion>("PassThruReadVersion");
        _getLastError = TryBind<DGetLastError>("PassThruGetLastError");
    }

    private T Bind<T>(string export) where T : Delegate
    {
        // GetExport throws when the name is absent, which is what makes these exports mandatory.
        var pointer = NativeLibrary.GetExport(_library, export);
        return Marshal.GetDelegateForFunctionPointer<T>(pointer);
    }

    private T? TryBind<T>(string export) where T : Delegate
    {
        if (!NativeLibrary.TryGetExport(_library, export, out var pointer))
        {
            return null;
        }

        return Marshal.GetDelegateForFunctionPointer<T>(pointer);
    }

    // ------------------------------------------------------------------
    // SAE J2534-1 function surface
    // ------------------------------------------------------------------

    /// <summary>Resets and prepares the interface (<c>PassThruOpen</c>).</summary>
    public int Open(out uint deviceId)
        => _open(IntPtr.Zero, out deviceId);

    public int Close(uint deviceId)
        => _close(deviceId);

    public int Connect(uint deviceId, uint protocolId, uint flags, uint baud, out uint channelId)
        => _connect(deviceId, protocolId, flags, baud, out channelId);

    public int Disconnect(uint channelId)
        => _disconnect(channelId);

    public int Ioctl(uint channelId, uint ioctlId, IntPtr input, IntPtr output)
        => _ioctl(channelId, ioctlId, input, output);

    /// <summary>
    /// Reads one PassThru message. Returns the raw error code; the caller decides whether
    /// <c>ERR_BUFFER_EMPTY</c> / <c>ERR_TIMEOUT</c> are benign.
    /// </summary>
    public int ReadMessage(uint channelId, out PassThruMsg message, uint timeoutMs, out uint received)
    {
        // One unmanaged PASSTHRU_MSG sized by the managed layout, including the 4128-byte
        // ByValArray, so the native side has room for a full frame.
        var buffer = Marshal.AllocHGlobal(Marshal.SizeOf<PassThruMsg>());

        try
        {
            // The buffer must hold a valid marshalled structure before the call: DestroyStructure
            // in finally expects one, and the driver writes into it in place.
            Marshal.StructureToPtr(PassThruMsg.Create(0), buffer, fDeleteOld: false);

            // In/out count: asks for at most one message; on return it holds how many were
            // actually read, which may be zero on timeout.
            received = 1;
            var result = _readMsgs(channelId, buffer, ref received, timeoutMs);

            // Copied back even when the result is an error, so the out parameter is always
            // assigned; callers must check the code and received before trusting it.
            message = Marshal.PtrToStructure<PassThruMsg>(buffer);
            return result;
        }
        finally
        {
            // DestroyStructure runs before FreeHGlobal because it releases marshalling state
            // inside the block; reversing them would touch freed memory.
            Marshal.DestroyStructure<PassThruMsg>(buffer);
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>Queues one PassThru message for transmission.</summary>
    public int WriteMessage(uint channelId, in PassThruMsg message, uint timeoutMs)
    {
        var buffer = Marshal.AllocHGlobal(Marshal.SizeOf<PassThruMsg>());

        try
        {
            // fDeleteOld is false because the block is fresh from AllocHGlobal and holds no
            // earlier structure to release.
            Marshal.StructureToPtr(message, buffer, fDeleteOld: false);

            // Only one message is ever queued per call; the driver may lower this count if it
            // accepted none before the timeout.
            uint count = 1;
            return _writeMsgs(channelId, buffer, ref count, timeoutMs);
        }
        finally
        {
            Marshal.DestroyStructure<PassThruMsg>(buffer);
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>Installs a PASS / BLOCK / FLOW_CONTROL acceptance filter.</summary>
    public int StartMsgFilter(uint channelId, uint filterType,
                              in PassThruMsg mask, in PassThruMsg pattern, out uint filterId)
    {
        var maskBuffer = Marshal.AllocHGlobal(Marshal.SizeOf<PassThruMsg>());
        var patternBuffer = Marshal.AllocHGlobal(Marshal.SizeOf<PassThruMsg>());

        try
        {
            Marshal.StructureToPtr(mask, maskBuffer, fDeleteOld: false);
            Marshal.StructureToPtr(pattern, patternBuffer, fDeleteOld: false);

            // The flow-control pointer is always null, which J2534-1 allows only for PASS and
            // BLOCK filters.
            return _startMsgFilter(channelId, filterType, maskBuffer, patternBuffer,
                                   IntPtr.Zero, out filterId);
        }
        finally
        {
            // Both structures are destroyed before either block is freed, even when the native
            // call throws.
            Marshal.DestroyStructure<PassThruMsg>(maskBuffer);
            Marshal.DestroyStructure<PassThruMsg>(patternBuffer);
            Marshal.FreeHGlobal(maskBuffer);
            Marshal.FreeHGlobal(patternBuffer);
        }
    }

    // ------------------------------------------------------------------
    // Diagnostics (optional exports)
    // ------------------------------------------------------------------

    /// <summary>
    /// Firmware, DLL and API versions reported by the device, or empty strings when the
    /// library does not implement <c>PassThruReadVersion</c>.
    /// </summary>
    public (string Firmware, string Dll, string Api) ReadVersion(uint deviceId)
    {
        if (_readVersion is null)
        {
            return (string.Empty, string.Empty, string.Empty);
        }

        // Fixed 80-byte buffers match the text size J2534-1 requires callers to supply.
        var firmware = new byte[J2534Error.MaxText];
        var dll = new byte[J2534Error.MaxText];
        var api = new byte[J2534Error.MaxText];

        var result = _readVersion(deviceId, firmware, dll, api);
        // On a failing call the buffers may hold partial data, so they are discarded rather than
        // decoded.
        if (result != J2534Error.ERR_SUCCESS)
        {
            return (string.Empty, string.Empty, string.Empty);
        }

        return (AsciiZ(firmware), AsciiZ(dll), AsciiZ(api));
    }

    /// <summary>Last error text reported by the device, or empty when unavailable.</summary>
    public string GetLastError()
    {
        if (_getLastError is null)
        {
            return string.Empty;
        }

        var text = new byte[J2534Error.MaxText];
        return _getLastError(text) == J2534Error.ERR_SUCCESS ? AsciiZ(text) : string.Empty;
    }

    private static string AsciiZ(byte[] bytes)
    {
        // The driver writes NUL-terminated C strings; a missing terminator falls back to the whole
        // buffer. For example, "04.04\0..." decodes to "04.04".
        var nul = Array.IndexOf(bytes, (byte)0);
        return System.Text.Encoding.ASCII.GetString(bytes, 0, nul < 0 ? bytes.Length : nul).Trim();
    }

    public void Dispose()
    {
        // Idempotent; NativeLibrary.Free must run at most once per Load.
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        if (_library != IntPtr.Zero)
        {
            NativeLibrary.Free(_library);
        }
    }

    // Delegates mirror the SAE J2534-1 prototypes exactly. Pointer-typed struct parameters
    // from the C header are declared as IntPtr and marshalled by hand.

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int DOpen(IntPtr name, out uint deviceId);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int DClose(uint deviceId);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int DConnect(uint deviceId, uint protocolId, uint flags,
                                  uint baud, out uint channelId);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int DDisconnect(uint channelId);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int DReadMsgs(uint channelId, IntPtr pMsg, ref uint numMsgs, uint timeout);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int DWriteMsgs(uint channelId, IntPtr pMsg, ref uint numMsgs, uint timeout);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int DStartMsgFilter(uint channelId, uint filterType,
                                         IntPtr mask, IntPtr pattern,
                                         IntPtr flowControl, out uint msgId);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int DIoctl(uint channelId, uint ioctlId, IntPtr input, IntPtr output);

    /// <summary>
    /// byte[] is marshalled as a pinned in/out pointer, so the driver writes straight into the
    /// managed arrays.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int DReadVersion(uint deviceId, byte[] firmware, byte[] dll, byte[] api);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int DGetLastError(byte[] errorDescription);
}
