using System.Runtime.InteropServices;
using Renbelia.Core;

namespace Renbelia.Transport.J2534;

/// <summary>
/// A J2534 PassThru session, carrying J1939 over raw CAN (<c>PROTOCOL_ID == CAN</c>,
/// 29-bit IDs).
///
/// <para>
/// A J2534 channel cannot carry several protocols at once: once connected to <c>CAN</c> it
/// only ever exchanges CAN frames, so a single channel carries J1939 exactly as well as it
/// carries OBD-II (<c>0x7DF</c> / <c>0x7E8</c> are simply 11-bit CAN IDs in the same space).
/// </para>
/// </summary>
public sealed class J2534Link : IVehicleLink
{
    /// <summary>
    /// Only the registry description is held here; nothing native is loaded until Connect.
    /// </summary>
    private readonly J2534Device _device;
    private readonly J1939BamReassembler _bam = new();
    /// <summary>
    /// Guards _api and the channel against a concurrent Disconnect; Connect does not take it, so it
    /// must not race with other calls.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Non-null only between a successful load in Connect and Disconnect; EnsureConnected relies on
    /// this.
    /// </summary>
    private J2534Interop? _api;
    private uint _deviceId;
    private uint _channelId;
    private bool _connected;
    private bool _echoWanted;
    private bool _disposed;

    public string FirmwareVersion { get; private set; } = "";
    public string DriverVersion { get; private set; } = "";

    public J2534Link(J2534Device device)
    {
        _device = device;

        // Checked at construction so an unusable device fails before any DLL is loaded.
        if (!device.SupportsCan)
        {
            throw new PlatformNotSupportedException(
                $"J2534 device '{device.Name}' does not advertise a CAN channel, so it cannot carry J1939.");
        }

        // Bitness is compared against the process before loading, because loading a mismatched DLL
        // fails with a misleading "module not found".
        if (!device.IsLoadableInProcess)
        {
            // Refuse early with a useful message rather than letting NativeLibrary.Load throw.
            throw new PlatformNotSupportedException(
                $"J2534 device '{device.Name}' uses a {device.DllMachine} DLL, which cannot be loaded in this " +
                $"{(Environment.Is64BitProcess ? "64-bit" : "32-bit")} process. Route it through a matching-bitness broker.");
        }
    }

    /// <summary>
    /// Trim removes the separator when Vendor is null or empty; for example, null vendor and "VCI"
    /// gives "VCI".
    /// </summary>
    public string AdapterName => $"{_device.Vendor} / {_device.Name}".Trim(' ', '/');

    public VehicleProtocol Protocol { get; private set; }
    public bool IsConnected => _connected;

    /// <summary>
    /// One microsecond per unit. PassThru timestamps are already microseconds (32-bit,
    /// wrapping roughly every 71.6 minutes), so no conversion is needed.
    /// </summary>
    public int TimeStampWeightMicros => 1;

    public void Connect(VehicleProtocol protocol, LinkOptions options)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_connected)
        {
            throw new InvalidOperationException("Link is already connected.");
        }

        // J1939 and OBD-II both ride on the same raw CAN channel.
        if (protocol is not (VehicleProtocol.J1939 or VehicleProtocol.Obd2))
        {
            throw new NotSupportedException(
                $"The J2534 link carries J1939 over raw CAN; '{protocol}' is not supported.");
        }

        // A new interop is created per connection, and Disconnect disposes it, so a link can be
        // reconnected after a Disconnect. What a failed connect left open is released first.
        Disconnect();
        _api = new J2534Interop(_device.FunctionLibrary);
        _echoWanted = options.EchoTransmitted;

        var openRc = _api.Open(out _deviceId);
        ThrowIfFailed(openRc, "PassThruOpen");

        // 250 kbit/s unless the options say otherwise; J2534-1 expresses baud in bits per second.
        var baud = (uint)((options.BaudKbps ?? 250) * 1000);
        // CAN_ID_BOTH lets the channel carry the 11-bit OBD-II IDs alongside 29-bit J1939 IDs.
        var flags = J2534Flags.CAN_29BIT_ID | J2534Flags.CAN_ID_BOTH;

        var connectRc = _api.Connect(_deviceId, J2534Protocol.CAN, flags, baud, out _channelId);
        // Failure here is cleaned up by hand because _connected is still false; PassThruOpen
        // succeeded, so the device must be closed before the library is released.
        if (connectRc != J2534Error.ERR_SUCCESS)
        {
            // Read before Close, since closing the device may replace the last-error text.
            var detail = _api.GetLastError();
            _api.Close(_deviceId);
            _api.Dispose();
            _api = null;

            throw new InvalidOperationException(
                $"PassThruConnect(CAN, 29-bit, {baud} baud) failed: {J2534Error.Name(connectRc)}" +
                (string.IsNullOrEmpty(detail) ? string.Empty : $" - {detail}"));
        }

        // Start from a clean buffer — a previous application on this adapter may have left
        // frames queued, and waiting for one that is already there is a common source of
        // "device works for the first probe, then times out" reports.
        _api.Ioctl(_channelId, J2534Ioctl.CLEAR_RX_BUFFER, IntPtr.Zero, IntPtr.Zero);
        // Return codes of both clears are ignored: an adapter that cannot clear is still usable.
        _api.Ioctl(_channelId, J2534Ioctl.CLEAR_TX_BUFFER, IntPtr.Zero, IntPtr.Zero);

        // A J2534 channel delivers nothing until a filter is installed. PASS_FILTER with a
        // zero mask accepts every frame, which is what an OBD/J1939 scanner wants.
        var mask = PassThruMsg.Create(J2534Protocol.CAN);
        var pattern = PassThruMsg.Create(J2534Protocol.CAN);
        // The tx flags mark the filter as a 29-bit ID filter.
        mask.TxFlags = pattern.TxFlags = J2534Flags.CAN_29BIT_ID;
        // Four bytes cover the identifier only; both messages are all-zero, so every ID passes the
        // masked comparison.
        mask.DataSize = pattern.DataSize = 4; // filter on the ID alone

        var filterRc = _api.StartMsgFilter(_channelId, J2534FilterType.PASS_FILTER,
                                           in mask, in pattern, out _);
        // Filter or later failures throw with _connected still false; the device and library stay
        // open until Disconnect or Dispose, which still run because _api is set.
        ThrowIfFailed(filterRc, "PassThruStartMsgFilter");

        var (firmware, dllVersion, _) = _api.ReadVersion(_deviceId);
        FirmwareVersion = firmware;
        DriverVersion = dllVersion;

        Protocol = protocol;
        // Set last so that a throw anywhere above leaves the link reporting not connected.
        _connected = true;
    }

    public void Disconnect()
    {
        lock (_lock)
        {
            if (_api is null)
            {
                return;
            }

            try
            {
                // PassThruDisconnect is skipped when Connect failed after open, but Close still
                // runs to release the device.
                if (_connected)
                {
                    _api.Disconnect(_channelId);
                }

                _api.Close(_deviceId);
            }
            finally
            {
                // The finally always runs, so a throwing Close still drops reassembly state and
                // frees the library.
                _connected = false;
                _bam.Reset();
                _api.Dispose();
                _api = null;
            }
        }
    }

    public void Send(ReadOnlySpan<byte> message, bool blocking = false)
    {
        // The identifier and payload must together fit in the buffer; 4 bytes of it are reserved
        // for the ID.
        var (id, data) = J1939FrameCodec.ParseTransmit(message);

        var tx = PassThruMsg.Create(J2534Protocol.CAN);
        tx.TxFlags = J2534Flags.CAN_29BIT_ID;

        // PassThru numbers bytes MSB-first, so the ID goes in network order.
        J1939CanId.WriteIdBigEndian(id, tx.Data.AsSpan(0, 4));
        // The payload starts after the 4 ID bytes, and DataSize counts both; for example, 8 data
        // bytes give 12.
        data.CopyTo(tx.Data.AsSpan(4));
        tx.DataSize = (uint)(4 + data.Length);

        lock (_lock)
        {
            EnsureConnected();
            // The 100 ms write timeout is spent while holding the lock, so reads wait behind a
            // slow transmit.
            ThrowIfFailed(_api!.WriteMessage(_channelId, in tx, timeoutMs: 100), "PassThruWriteMsgs");
        }
    }

    /// <summary>
    /// Returns false for no data, errors, short frames, unwanted echoes and BAM segments still in
    /// progress; only true sets frame.
    /// </summary>
    public bool TryRead(out BusFrame? frame)
    {
        frame = null;

        int rc;
        PassThruMsg msg;
        uint received;

        lock (_lock)
        {
            EnsureConnected();
            // Non-blocking: a Session drives reads on its own cadence and must not stall
            // the caller, so a zero timeout turns "nothing there" into ERR_BUFFER_EMPTY.
            rc = _api!.ReadMessage(_channelId, out msg, timeoutMs: 0, out received);
        }

        // received is checked too because a driver may return success with zero messages read.
        if (rc == J2534Error.ERR_BUFFER_EMPTY || received == 0)
        {
            return false;
        }

        if (rc != J2534Error.ERR_SUCCESS)
        {
            // Transient receive errors (BUFFER_OVERFLOW, DEVICE_NOT_CONNECTED) are not
            // fatal to the session loop.
            return false;
        }

        // Frames shorter than an identifier have no ID to decode and are dropped.
        if (msg.DataSize < 4)
        {
            return false;
        }

        // Transmit echoes are delivered only when the options asked for them.
        var isEcho = (msg.RxStatus & J2534Flags.TX_MSG_TYPE) != 0;
        if (isEcho && !_echoWanted)
        {
            return false;
        }

        var id = J1939CanId.ReadIdBigEndian(msg.Data);
        var length = (int)msg.DataSize - 4;
        // Safe for any DataSize of 4 or more up to the buffer size; a driver reporting more than
        // 4128 would make this slice throw.
        var payload = msg.Data.AsSpan(4, length);

        var reassembled = _bam.Accept(id, payload, out var inProgress);

        if (reassembled is { } bam)
        {
            // A completed BAM is reported as a single frame at priority 6 addressed to global,
            // stamped with the closing segment's timestamp.
            frame = MakeFrame(J1939FrameCodec.BuildNormalizedFrame(bam.Pgn, 6, bam.SourceAddress, J1939Address.Global,
                                                                   bam.Data, msg.Timestamp),
                              msg.Timestamp, isEcho: false);
            return true;
        }

        if (inProgress)
        {
            // Mid-session frame; wait for the closing one.
            return false;
        }

        // Frames that are neither BAM segments nor completed BAM pass through unchanged with their
        // echo flag.
        frame = MakeFrame(J1939FrameCodec.BuildNormalizedFrame(id, payload, msg.Timestamp, isEcho), msg.Timestamp, isEcho);
        return true;
    }

    private BusFrame MakeFrame(byte[] raw, uint timestampMicros, bool isEcho)
        => new()
        {
            Captured = DateTimeOffset.UtcNow,
            AdapterTicks = timestampMicros,
            AdapterMicros = timestampMicros,
            Protocol = VehicleProtocol.J1939,
            IsEcho = isEcho,
            Raw = raw,
        };

    /// <summary>J2534 has no firmware-level command RPC; nothing to send here.</summary>
    public void SendCommand(int commandNumber, ReadOnlySpan<byte> payload)
    {
    }

    private void EnsureConnected()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_api is null || !_connected)
        {
            throw new InvalidOperationException("Link is not connected.");
        }
    }

    /// <summary>
    /// ERR_SUCCESS passes silently; any other code becomes an exception naming the failing call.
    /// </summary>
    private static void ThrowIfFailed(int rc, string call)
    {
        if (rc != J2534Error.ERR_SUCCESS)
        {
            throw new InvalidOperationException($"{call} failed: {J2534Error.Name(rc)}");
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Marked before Disconnect so that a throwing teardown still leaves the link disposed.
        _disposed = true;

        try
        {
            Disconnect();
        }
        catch
        {
            // Best-effort at teardown: a device that was unplugged mid-session must not
            // make Dispose throw and mask the original failure.
        }
    }

    private static class J1939Address
    {
        public const byte Global = 0xFF;
    }
}
