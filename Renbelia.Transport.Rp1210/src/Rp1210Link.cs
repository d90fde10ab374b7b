/*
 * Drives one client connection on an RP1210 driver DLL through Rp1210Native. The constructor
 * rejects adapters whose DLL was not found, or that have no 64-bit DLL when the process is 64-bit.
 * Connect loads the DLL, opens the client, sets all filters to pass, optionally turns on echo and
 * records version strings. Later driver calls take _clientLock and first check that the link is
 * connected and not disposed, so sends, reads, commands and Disconnect from different threads
 * never enter the driver at the same time.
 */
using System.Buffers.Binary;
using Renbelia.Core;

namespace Renbelia.Transport.Rp1210;

/// <summary>
/// <see cref="IVehicleLink"/> backed by a spec-compliant RP1210 driver DLL.
/// One instance owns one ClientConnect.
/// </summary>
public sealed class Rp1210Link : IVehicleLink, IJ1939AddressClaiming
{
    /// <summary>
    /// Size of the single buffer every TryRead reads into.
    /// </summary>
    private const int ReceiveBufferSize = 8192;

    private readonly AdapterDescriptor _adapter;
    private readonly DeviceDescriptor _device;
    /// <summary>
    /// Reused across reads, so TryRead copies each record into its own array before returning it.
    /// </summary>
    private readonly byte[] _rxBuffer = new byte[ReceiveBufferSize];
    private readonly object _clientLock = new();

    private Rp1210Native? _native;
    /// <summary>
    /// -1 marks no open client; IsConnected and EnsureConnected test for a negative value.
    /// </summary>
    private short _clientId = -1;
    /// <summary>True while the driver echoes sent messages; only then does a record carry the echo byte.</summary>
    private bool _echoOn;
    private bool _disposed;

    public string AdapterName => _adapter.VendorName + " / " + _device.Description;
    public VehicleProtocol Protocol { get; private set; }
    public bool IsConnected => _clientId >= 0;
    public int TimeStampWeightMicros => _adapter.TimeStampWeight;
    public string FirmwareVersion { get; private set; } = "";
    public string DriverVersion { get; private set; } = "";

    public Rp1210Link(AdapterDescriptor adapter, DeviceDescriptor device)
    {
        _adapter = adapter;
        _device = device;

        if (adapter.DllPath is null)
        {
            throw new InvalidOperationException(
                $"Adapter '{adapter.ApiName}' is registered in RP121032.INI but its DLL was not found " +
                "in System32 or SysWOW64. The driver installation is incomplete.");
        }

        // A 64-bit process can load only a 64-bit DLL, so this fails at construction instead of at
        // Connect.
        if (Environment.Is64BitProcess && !adapter.Has64BitDll)
        {
            throw new PlatformNotSupportedException(
                $"Adapter '{adapter.ApiName}' has no 64-bit driver in System32, and this is a 64-bit process. " +
                "Either run Renbelia as x86 or route this adapter through a 32-bit broker.");
        }
    }

    public void Connect(VehicleProtocol protocol, LinkOptions options)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (IsConnected) throw new InvalidOperationException("Link is already connected.");

        // Each connect loads a new native wrapper, which Disconnect or a failed ClientConnect
        // disposes again.
        _native = new Rp1210Native(_adapter.DllPath!);

        var protocolString = BuildProtocolString(protocol, options);
        try
        {
            _clientId = _native.ClientConnect(
                (short)_device.DeviceId, protocolString, options.TxBufferSize, options.RxBufferSize,
                options.AppPacketizesIncoming);
        }
        catch
        {
            // This leaves _native null and _clientId at -1, so the link stays disconnected and
            // Connect can be retried.
            _native.Dispose();
            _native = null;
            throw;
        }

        Protocol = protocol;

        // If this throws, the client stays open and IsConnected is true, so Disconnect or Dispose
        // must run before another Connect.
        _native.SendCommand(Rp1210Commands.SetAllFiltersToPass, _clientId, [], 0);

        // Reset on each connect, so an earlier connection's echo state never affects how IsEcho is
        // computed.
        _echoOn = false;
        if (options.EchoTransmitted)
        {
            try
            {
                _native.SendCommand(Rp1210Commands.EchoTransmittedMessages, _clientId, [Rp1210Commands.EchoOn], 1);
                _echoOn = true;
            }
            catch (Rp1210Exception)
            {
                // Best-effort: some drivers don't support echo.
            }
        }

        var (apiVersion, dllVersion, firmwareVersion) = _native.ReadDetailedVersion(_clientId);
        // The DLL version is used unless it is blank, in which case the API version is used.
        DriverVersion = string.IsNullOrWhiteSpace(dllVersion) ? apiVersion : dllVersion;
        FirmwareVersion = firmwareVersion;
    }

    private static string BuildProtocolString(VehicleProtocol protocol, LinkOptions options)
    {
        // E.g. Baud 500 and Channel 2 give the protocol name followed by ':Baud=500,Channel=2';
        // with no options set only the name is sent.
        var protocolName = protocol.ToRp1210String();
        var parameters = new List<string>();
        if (options.BaudKbps is { } b) parameters.Add($"Baud={b}");
        if (options.DataPhaseBaudKbps is { } d) parameters.Add($"DataPhaseBaud={d}");
        if (options.Channel is { } c) parameters.Add($"Channel={c}");

        return parameters.Count == 0
            ? protocolName
            : protocolName + ":" + string.Join(',', parameters);
    }

    public void Disconnect()
    {
        // Under _clientLock, so no read or send on another thread is inside the driver meanwhile.
        lock (_clientLock)
        {
            // Returns quietly when never connected or already disconnected, which lets Dispose
            // call it unconditionally.
            if (_native is null || _clientId < 0) return;
            try
            {
                // The finally block clears the client and releases the DLL even when
                // ClientDisconnect throws, and that exception still reaches the caller.
                _native.ClientDisconnect(_clientId);
            }
            finally
            {
                _clientId = -1;
                _native.Dispose();
                _native = null;
            }
        }
    }

    public void Send(ReadOnlySpan<byte> message, bool blocking = false)
    {
        // The span is copied to an array before the lock is taken, since the driver wrapper takes
        // a byte array.
        var buffer = message.ToArray();
        lock (_clientLock)
        {
            EnsureConnected();
            _native!.SendMessage(_clientId, buffer, buffer.Length, blocking);
        }
    }

    public bool TryRead(out BusFrame frame)
    {
        int bytes;
        lock (_clientLock)
        {
            EnsureConnected();
            bytes = _native!.ReadMessage(_clientId, _rxBuffer, blocking: false);
        }

        // Raw messages carry a 4-byte timestamp plus at least one data byte.
        if (bytes <= 4)
        {
            frame = null!;
            return false;
        }

        // Ticks are big-endian and scaled by the adapter's weight, e.g. 00 00 00 0A at a weight of
        // 100 gives 1000 microseconds.
        var ticks = BinaryPrimitives.ReadUInt32BigEndian(_rxBuffer.AsSpan(0, 4));
        var raw = new byte[bytes];
        _rxBuffer.AsSpan(0, bytes).CopyTo(raw);

        // bytes is at least five here, so raw[4] is always in range.
        frame = new BusFrame
        {
            Captured = DateTimeOffset.UtcNow,
            AdapterTicks = ticks,
            AdapterMicros = ticks * _adapter.TimeStampWeight,
            Protocol = Protocol,
            IsEcho = _echoOn && raw[4] == 1,
            Raw = raw,
        };
        return true;
    }

    public void SendCommand(int commandNumber, ReadOnlySpan<byte> payload)
    {
        var buffer = payload.ToArray();
        lock (_clientLock)
        {
            EnsureConnected();
            _native!.SendCommand((short)commandNumber, _clientId, buffer, buffer.Length);
        }
    }

    // ---- IJ1939AddressClaiming ------------------------------------------------

    public void ClaimAddress(byte sourceAddress, ulong name, bool blockUntilComplete = true)
    {
        // Layout: source address, NAME as 8 little-endian bytes, then the mode byte, e.g. NAME
        // 0x0102030405060708 is stored as 08 07 06 05 04 03 02 01.
        var message = new byte[10];
        message[0] = sourceAddress;
        BinaryPrimitives.WriteUInt64LittleEndian(message.AsSpan(1, 8), name);
        message[9] = blockUntilComplete
            ? Rp1210Commands.BlockUntilDone
            : Rp1210Commands.ReturnBeforeCompletion;

        lock (_clientLock)
        {
            EnsureConnected();
            _native!.SendCommand(Rp1210Commands.ProtectJ1939Address, _clientId, message, message.Length);
        }
    }

    public void ReleaseAddress(byte sourceAddress)
    {
        lock (_clientLock)
        {
            EnsureConnected();
            _native!.SendCommand(Rp1210Commands.ReleaseJ1939Address, _clientId, [sourceAddress], 1);
        }
    }

    public string GetHardwareStatus()
    {
        lock (_clientLock)
        {
            EnsureConnected();
            return _native!.GetHardwareStatus(_clientId);
        }
    }

    // ---------------------------------------------------------------

    private void EnsureConnected()
    {
        // The disposed check comes first, so a disposed link throws ObjectDisposedException rather
        // than the not-connected error.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_native is null || _clientId < 0)
            throw new InvalidOperationException("Link is not connected.");
    }

    public void Dispose()
    {
        // Repeated calls do nothing; a driver error during disconnect is swallowed after
        // Disconnect's finally block has already released the DLL.
        if (_disposed) return;
        _disposed = true;
        try { Disconnect(); }
        catch (Rp1210Exception) { }
    }
}
