/*
 * Loads a native RP1210 driver DLL and exposes its exports as typed C# calls. The constructor
 * resolves five required exports, and a missing one frees the module and throws. The other five
 * are optional and stay null when absent, so their wrappers return empty strings instead. Each
 * wrapper checks the native return code and, on failure, throws Rp1210Exception with text from
 * DescribeError. The resolved delegates point into the loaded module, so none may be called after
 * Dispose frees it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Renbelia.Transport.Rp1210;

internal sealed class Rp1210Native : IDisposable
{
    /// <summary>
    /// Every delegate below uses StdCall, so the calling convention must match the driver's
    /// exports.
    /// </summary>
    private const CallingConvention Cc = CallingConvention.StdCall;

    /// <summary>
    /// Handle from NativeLibrary.Load; every delegate field points into this module and is only
    /// callable while it stays loaded.
    /// </summary>
    private readonly nint _module;
    private readonly ClientConnectFn _clientConnect;
    private readonly ClientDisconnectFn _clientDisconnect;
    private readonly SendMessageFn _sendMessage;
    private readonly ReadMessageFn _readMessage;
    private readonly SendCommandFn _sendCommand;
    /// <summary>
    /// Optional exports are null when the driver lacks them; each wrapper checks for null before
    /// calling.
    /// </summary>
    private readonly ReadVersionFn? _readVersion;
    private readonly ReadDetailedVersionFn? _readDetailedVersion;
    private readonly GetErrorMsgFn? _getErrorMsg;
    private readonly GetLastErrorMsgFn? _getLastErrorMsg;
    private readonly GetHardwareStatusFn? _getHardwareStatus;
    /// <summary>
    /// Makes Dispose idempotent so the module is freed once.
    /// </summary>
    private bool _disposed;

    public string DllPath { get; }

    public Rp1210Native(string dllPath)
    {
        DllPath = dllPath;
        // If Load throws, no handle exists yet, so the catch below is not reached for it.
        _module = NativeLibrary.Load(dllPath);
        try
        {
            _clientConnect = Required<ClientConnectFn>("RP1210_ClientConnect");
            _clientDisconnect = Required<ClientDisconnectFn>("RP1210_ClientDisconnect");
            _sendMessage = Required<SendMessageFn>("RP1210_SendMessage");
            _readMessage = Required<ReadMessageFn>("RP1210_ReadMessage");
            _sendCommand = Required<SendCommandFn>("RP1210_SendCommand");
            _readVersion = Optional<ReadVersionFn>("RP1210_ReadVersion");
            _readDetailedVersion = Optional<ReadDetailedVersionFn>("RP1210_ReadDetailedVersion");
            _getErrorMsg = Optional<GetErrorMsgFn>("RP1210_GetErrorMsg");
            _getLastErrorMsg = Optional<GetLastErrorMsgFn>("RP1210_GetLastErrorMsg");
            _getHardwareStatus = Optional<GetHardwareStatusFn>("RP1210_GetHardwareStatus");
        }
        catch
        {
            // Frees the module when any required export is missing, so the handle does not leak,
            // then rethrows the original exception.
            NativeLibrary.Free(_module);
            throw;
        }
    }

    private T Required<T>(string export) where T : Delegate
    {
        // A missing required export is fatal: the exception propagates to the constructor's catch.
        if (!NativeLibrary.TryGetExport(_module, export, out var f))
            throw new EntryPointNotFoundException($"'{export}' not exported by {DllPath}. This does not look like a valid RP1210 driver.");
        return Marshal.GetDelegateForFunctionPointer<T>(f);
    }

    private T? Optional<T>(string export) where T : Delegate
    {
        return NativeLibrary.TryGetExport(_module, export, out var f) ? Marshal.GetDelegateForFunctionPointer<T>(f) : null;
    }

    // --- error reporting --------------------------------------------------------

    /// <summary>Resolve a return code through the richest export the driver offers.</summary>
    public string DescribeError(short errorCode, short clientId, out int subErrorCode)
    {
        // Callers get 0 whenever no sub-code was reported, including when both lookups fail.
        subErrorCode = 0;
        // The marshaller gives native code a buffer sized to this capacity for the message text.
        var sb = new StringBuilder(256);

        if (_getLastErrorMsg != null)
        {
            var sub = 0;
            // An SEHException from a native fault is swallowed so the simpler GetErrorMsg fallback
            // still runs.
            try
            {
                // Accepted only when the call returns 0 and produced text; otherwise control falls
                // through to GetErrorMsg.
                if (_getLastErrorMsg(errorCode, ref sub, sb, clientId) == 0 && sb.Length > 0)
                {
                    subErrorCode = sub;
                    return sb.ToString();
                }
            }
            catch (SEHException) { }
        }

        if (_getErrorMsg != null)
        {
            // Drops any text a failed first call may have left, so it is not returned as this
            // call's result.
            sb.Clear();
            try
            {
                if (_getErrorMsg(errorCode, sb) == 0)
                    return sb.ToString();
            }
            catch (SEHException) { }
        }

        // Empty when neither export exists or neither succeeded.
        return string.Empty;
    }

    private void Throw(string operation, short errorCode, short clientId)
    {
        // ClientConnect passes clientId 0 because no client exists yet when it fails.
        var detail = DescribeError(errorCode, clientId, out var sub);
        throw new Rp1210Exception(operation, errorCode, detail, sub);
    }

    // --- API surface ------------------------------------------------------------

    public short ClientConnect(short deviceId, string protocol, int txBuffer, int rxBuffer, bool appPacketizes)
    {
        // No window handle is passed, and the boolean becomes 1 or 0 for the native short.
        var rc = _clientConnect(nint.Zero, deviceId, protocol, txBuffer, rxBuffer, appPacketizes ? (short)1 : (short)0);
        // Codes of 128 and above are errors; lower values are returned as the client id. For
        // example, 3 is returned, while 134 throws.
        if (rc >= 128) Throw($"ClientConnect(device={deviceId}, protocol=\"{protocol}\")", rc, 0);
        return rc;
    }

    public void ClientDisconnect(short clientId)
    {
        var rc = _clientDisconnect(clientId);
        if (rc != 0) Throw("ClientDisconnect", rc, clientId);
    }

    public void SendMessage(short clientId, byte[] message, int length, bool blocking)
    {
        // Length is narrowed to short and status notification is always off (0).
        var rc = _sendMessage(clientId, message, (short)length, 0, blocking ? (short)1 : (short)0);
        if (rc != 0) Throw("SendMessage", rc, clientId);
    }

    /// <returns>Bytes copied in, including the timestamp when requested.</returns>
    public int ReadMessage(short clientId, byte[] buffer, bool blocking)
    {
        // The length is passed as a short, so a larger buffer would wrap. For example, 40000 would
        // become a negative size.
        if (buffer.Length > short.MaxValue)
            throw new ArgumentException($"Receive buffer {buffer.Length} exceeds the RP1210 limit of {short.MaxValue}.", nameof(buffer));
        var rc = _readMessage(clientId, buffer, (short)buffer.Length, blocking ? (short)1 : (short)0);
        if (rc < 0)
        {
            // A negative return carries the error code.
            var errorCode = (short)-rc;
            Throw("ReadMessage", errorCode, clientId);
        }
        // A length beyond the buffer is taken as an error code, not a byte count.
        if (rc > buffer.Length) Throw("ReadMessage (length exceeded buffer - treating as error code)", rc, clientId);
        // Zero or a positive count within the buffer is returned unchanged.
        return rc;
    }

    public void SendCommand(short commandNumber, short clientId, byte[] payload, int length)
    {
        var rc = _sendCommand(commandNumber, clientId, payload, (short)length);
        // Any nonzero return is an error; the operation text includes the command number.
        if (rc != 0) Throw($"SendCommand({commandNumber} = {Rp1210Commands.Describe(commandNumber)})", rc, clientId);
    }

    /// <returns>API, DLL and firmware versions; empty strings when unavailable.</returns>
    public (string Api, string Dll, string Firmware) ReadDetailedVersion(short clientId)
    {
        // Missing export or a nonzero return both yield three empty strings.
        if (_readDetailedVersion == null) return ("", "", "");
        var api = new StringBuilder(64);
        var dll = new StringBuilder(64);
        var fw = new StringBuilder(64);
        return _readDetailedVersion(clientId, api, dll, fw) == 0
            ? (api.ToString().Trim(), dll.ToString().Trim(), fw.ToString().Trim())
            : ("", "", "");
    }

    /// <summary>
    /// The native export fills DLL major and minor before API major and minor; the tuple is named
    /// API-first, so the two pairs are swapped on the way out.
    /// </summary>
    public (string ApiMajor, string ApiMinor, string DllMajor, string DllMinor) ReadVersion()
    {
        if (_readVersion == null) return ("", "", "", "");
        var dllMajor = new StringBuilder(16);
        var dllMinor = new StringBuilder(16);
        var apiMajor = new StringBuilder(16);
        var apiMinor = new StringBuilder(16);
        // ReadVersion has no return code, so whatever the buffers hold is used.
        _readVersion(dllMajor, dllMinor, apiMajor, apiMinor);
        return (apiMajor.ToString().Trim(), apiMinor.ToString().Trim(), dllMajor.ToString().Trim(), dllMinor.ToString().Trim());
    }

    public string GetHardwareStatus(short clientId)
    {
        if (_getHardwareStatus == null) return "";
        // The request does not block (last argument 0). On success the whole 64-byte buffer
        // becomes 128 hex characters, trailing zeros included.
        var buf = new byte[64];
        var rc = _getHardwareStatus(clientId, buf, (short)buf.Length, 0);
        return rc == 0 ? Convert.ToHexString(buf) : "";
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Freed once; the delegates above become unusable after this.
        if (_module != nint.Zero) NativeLibrary.Free(_module);
    }

    // --- native signatures ------------------------------------------------------

    [UnmanagedFunctionPointer(Cc, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    private delegate short ClientConnectFn(nint hwndClient, short deviceId,
        [MarshalAs(UnmanagedType.LPStr)] string protocol, int txBufferSize, int rxBufferSize, short appPacketizesIncoming);

    /// <summary>
    /// Each delegate's parameter order and types must match the native export exactly, or arguments
    /// are misread.
    /// </summary>
    [UnmanagedFunctionPointer(Cc)]
    private delegate short ClientDisconnectFn(short clientId);

    [UnmanagedFunctionPointer(Cc, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    private delegate short GetErrorMsgFn(short errorCode, StringBuilder message);

    [UnmanagedFunctionPointer(Cc)]
    private delegate short GetHardwareStatusFn(short clientId, byte[] clientInfo, short infoSize, short blockOnRequest);

    [UnmanagedFunctionPointer(Cc, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    private delegate short GetLastErrorMsgFn(short errorCode, ref int subErrorCode, StringBuilder message, short clientId);

    [UnmanagedFunctionPointer(Cc, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    private delegate short ReadDetailedVersionFn(short clientId, StringBuilder apiVersion, StringBuilder dllVersion, StringBuilder firmwareVersion);

    [UnmanagedFunctionPointer(Cc)]
    private delegate short ReadMessageFn(short clientId, byte[] buffer, short bufferSize, short blockOnRead);

    [UnmanagedFunctionPointer(Cc, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
    private delegate void ReadVersionFn(StringBuilder dllMajor, StringBuilder dllMinor, StringBuilder apiMajor, StringBuilder apiMinor);

    [UnmanagedFunctionPointer(Cc)]
    private delegate short SendCommandFn(short commandNumber, short clientId, byte[] command, short messageSize);

    /// <summary>
    /// SendMessage always passes 0 for notifyStatusOnTx.
    /// </summary>
    [UnmanagedFunctionPointer(Cc)]
    private delegate short SendMessageFn(short clientId, byte[] message, short messageSize, short notifyStatusOnTx, short blockOnSend);
}
