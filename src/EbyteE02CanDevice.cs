/*
 * Connects to an ECAN-E02 over an Ethernet transport and moves CAN frames through one bounded
 * in-memory queue. ConnectAsync connects the transport, builds one channel per config and starts a
 * background receive loop. The loop collects incoming packets into a buffer, cuts out 13-byte
 * records, decodes them and writes them to the queue. Channel reads drain that queue without
 * blocking, and channel sends encode each frame with EbyteE02FrameParser. RollbackConnectAsync
 * serves both a failed connect and a normal disconnect, and it tears down in a set order.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Threading.Channels;
using CanLink.Core;
using CanLink.Core.Exceptions;
using CanLink.Ethernet.Transports;

namespace CanLink.Ethernet;

/// <summary>
/// E02 帧头字节结构（第 0 字节）：
/// <code>
/// ┌─────┬──────┬─────┬─ DLC(4 bit, 0~8)
/// │ IDE │ RTR  │ -- │
/// │  0  │  1   │ -- │  bit7=IDE 0=标准帧 1=扩展帧
/// └─────┴──────┴─────┘  bit6=RTR 0=数据帧 1=远程帧
///                        bit3~0=DLC(0~8)
/// </code>
/// </summary>
/// <remarks>
/// 适用于 ECAN-E02 网络 CAN 透传产品。<br/>
/// 通道配置需在产品上位机中选择 <b>TCP/UDP 透传</b> 模式。<br/>
/// 每条 TCP/UDP 报文可承载多帧 CAN 数据。
/// </remarks>
public sealed class EbyteE02CanDevice : ICanDevice
{
    public string DeviceName => "ECAN-E02";
    /// <summary>
    /// Holds the transport's TransportInfo string once the transport connects, not anything the
    /// device reports; it stays null until the first successful connect.
    /// </summary>
    public string? SerialNumber { get; private set; }
    public bool IsConnected { get; private set; }
    public IReadOnlyList<ICanChannel> Channels => _channels;

    /// <summary>
    /// New channel objects are created on each connect and cleared on rollback, so this list is
    /// empty while the device is disconnected.
    /// </summary>
    private readonly List<EbyteE02Channel> _channels = [];
    private readonly IEthernetTransport _transport;
    private readonly CanChannelConfig[] _channelConfigs;

    /// <summary>
    /// The receive loop is the only writer and channel reads take from it; the queue is created
    /// once and outlives reconnects.
    /// </summary>
    private readonly Channel<CanFrame> _frameQueue;
    private CancellationTokenSource? _receiveCts;
    private Task? _receiveTask;
    /// <summary>
    /// Volatile because the background loop writes it and ReadFrames reads it on the caller's
    /// thread; a non-null value means the loop stopped on an error other than cancellation.
    /// </summary>
    private volatile Exception? _receiveError;
    private bool _isDisposed;

    /// <summary>
    /// GetSupportedBaudRates returns a new array copy of this set, and no code here applies these
    /// rates to the hardware.
    /// </summary>
    private static readonly HashSet<CanBaudRate> SupportedBaudRates =
    [
        CanBaudRate.R10k,
        CanBaudRate.R20k,
        CanBaudRate.R50k,
        CanBaudRate.R100k,
        CanBaudRate.R125k,
        CanBaudRate.R250k,
        CanBaudRate.R500k,
        CanBaudRate.R800k,
        CanBaudRate.R1M,
    ];

    /// <summary>
    /// 初始化 <see cref="EbyteE02CanDevice"/> 实例。
    /// </summary>
    /// <param name="transport">网络传输层实例。</param>
    /// <param name="channelConfigs">通道配置数组，E02 当前只有 1 路。</param>
    /// <exception cref="ArgumentNullException">传输层实例为 null。</exception>
    /// <exception cref="ArgumentException">通道配置为空或索引重复。</exception>
    public EbyteE02CanDevice(IEthernetTransport transport, params CanChannelConfig[] channelConfigs)
    {
        ArgumentNullException.ThrowIfNull(transport);

        if (channelConfigs is null || channelConfigs.Length == 0)
        {
            throw new ArgumentException("至少需要一个通道配置", nameof(channelConfigs));
        }

        // This check runs before the count check, so two configs with the same index get the
        // duplicate-index error rather than the single-channel error.
        CanChannelConfig.ValidateUniqueIndices(channelConfigs, nameof(channelConfigs));

        if (channelConfigs.Length != 1)
        {
            throw new ArgumentException("ECAN-E02 只有 1 路 CAN，仅支持单个通道配置", nameof(channelConfigs));
        }

        _transport = transport;
        _channelConfigs = channelConfigs;

        var capacity = channelConfigs[0].ReceiveBufferCapacity;
        // When the queue is full, writing drops the oldest frame instead of blocking the receive
        // loop, so a slow reader loses old frames, not new ones.
        _frameQueue = Channel.CreateBounded<CanFrame>(new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = false,
            SingleWriter = true,
        });
    }

    /// <summary>
    /// 通过配置对象创建 <see cref="EbyteE02CanDevice"/> 实例。
    /// </summary>
    /// <param name="transportConfig">传输层配置。</param>
    /// <param name="channelConfigs">通道配置数组。</param>
    public EbyteE02CanDevice(EthernetTransportConfig transportConfig, params CanChannelConfig[] channelConfigs)
        : this(EthernetTransportFactory.Create(transportConfig), channelConfigs)
    {
    }

    /// <summary>
    /// 快捷构造函数：以 TCP 客户端模式连接 ECAN-E02。
    /// </summary>
    /// <param name="ipAddress">设备 IP 地址。</param>
    /// <param name="port">TCP 端口。</param>
    /// <param name="channelConfigs">通道配置数组。</param>
    public EbyteE02CanDevice(string ipAddress, int port, params CanChannelConfig[] channelConfigs)
        : this(EthernetTransportFactory.CreateTcpClient(ipAddress, port), channelConfigs)
    {
    }

    /// <inheritdoc />
    public async ValueTask ConnectAsync(CancellationToken cancellationToken = default)
    {
        // This returns before the disposed check, but DisposeAsync disconnects first, so a
        // disposed instance always reaches the throw below.
        if (IsConnected)
        {
            return;
        }

        ObjectDisposedException.ThrowIf(_isDisposed, this);

        try
        {
            await _transport.ConnectAsync(cancellationToken)
                .ConfigureAwait(false);

            SerialNumber = _transport.TransportInfo;

            foreach (var config in _channelConfigs)
            {
                // Channels are built only after the transport connects, so a transport failure
                // leaves nothing to close.
                _channels.Add(new EbyteE02Channel(this, config));
            }

            // This clears an error from a previous session, so reads after a reconnect do not
            // rethrow a stale failure.
            _receiveError = null;
            _receiveCts = new CancellationTokenSource();
            _receiveTask = Task.Run(() => ReceiveLoopAsync(_receiveCts.Token), _receiveCts.Token);

            // The flag is set before auto-start; if a StartAsync call throws, the catch below
            // rolls back and sets it to false again.
            IsConnected = true;

            foreach (var channel in _channels)
            {
                if (channel.Config.AutoStart)
                {
                    await channel.StartAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
            }
        }
        catch
        {
            // Any failure, cancellation included, unwinds the loop, channels and transport before
            // the exception is rethrown.
            await RollbackConnectAsync()
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <inheritdoc />
    public async ValueTask DisconnectAsync(CancellationToken cancellationToken = default)
    {
        if (!IsConnected)
        {
            return;
        }

        await RollbackConnectAsync()
            .ConfigureAwait(false);
    }

    /// <summary>
    /// It cancels and awaits the receive loop first, so nothing writes to the queue while channels
    /// close, the transport disconnects and the queue is drained. Each step ignores its own failure
    /// so the later steps still run.
    /// </summary>
    private async ValueTask RollbackConnectAsync()
    {
        if (_receiveCts is not null)
        {
            try
            {
                _receiveCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            if (_receiveTask is not null)
            {
                try
                {
                    // The loop stores its own errors in _receiveError, so any exception seen here
                    // is discarded.
                    await _receiveTask.ConfigureAwait(false);
                }
                catch
                {
                }
            }

            _receiveCts.Dispose();
            _receiveCts = null;
            _receiveTask = null;
        }

        foreach (var channel in _channels)
        {
            try
            {
                await channel.CloseAsync().ConfigureAwait(false);
            }
            catch
            {
            }
        }

        _channels.Clear();

        try
        {
            await _transport.DisconnectAsync().ConfigureAwait(false);
        }
        catch
        {
        }

        // Draining keeps frames from the old session from showing up after a reconnect.
        while (_frameQueue.Reader.TryRead(out _))
        {
        }

        IsConnected = false;
    }

    /// <inheritdoc />
    public ValueTask<CanDeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken = default)
    {
        // This is the config count, which the constructor fixes at 1.
        return ValueTask.FromResult(new CanDeviceInfo
        {
            DeviceName = DeviceName,
            SerialNumber = SerialNumber,
            ChannelCount = (uint)_channelConfigs.Length,
        });
    }

    /// <inheritdoc />
    public IReadOnlyList<CanBaudRate> GetSupportedBaudRates() => SupportedBaudRates.ToArray();

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (_isDisposed)
        {
            return;
        }

        // The flag is set before disconnecting, so any later ConnectAsync throws
        // ObjectDisposedException.
        _isDisposed = true;

        await DisconnectAsync()
            .ConfigureAwait(false);

        // The device disposes the transport it was given, even one passed in by the caller.
        await _transport.DisposeAsync()
            .ConfigureAwait(false);
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        // The buffer keeps bytes across packets, because a 13-byte record may be split over two
        // packets.
        var buffer = new byte[1024];
        var bufferedLength = 0;

        try
        {
            await foreach (var packet in _transport.ReadAllAsync(cancellationToken)
                               .ConfigureAwait(false))
            {
                // Growth at least doubles. For example, with 1020 bytes buffered and a 13-byte
                // packet, 1033 exceeds 1024, so the new size is max(2048, 1033) = 2048.
                if (bufferedLength + packet.Length > buffer.Length)
                {
                    var expanded = new byte[Math.Max(buffer.Length * 2, bufferedLength + packet.Length)];
                    Buffer.BlockCopy(buffer, 0, expanded, 0, bufferedLength);
                    buffer = expanded;
                }

                packet.Span.CopyTo(buffer.AsSpan(bufferedLength));
                bufferedLength += packet.Length;

                // Only whole records are consumed, so a trailing partial record stays in the
                // buffer and waits for the next packet.
                var consumed = ParseAndEnqueue(buffer, bufferedLength);
                if (consumed > 0)
                {
                    var remaining = bufferedLength - consumed;
                    if (remaining > 0)
                    {
                        // For example, with 30 bytes buffered, two records use 26 bytes and the
                        // last 4 move to the front.
                        Buffer.BlockCopy(buffer, consumed, buffer, 0, remaining);
                    }

                    bufferedLength = remaining;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // The loop ends here. Readers see the error only after they have drained every frame
            // already queued.
            _receiveError = ex;
        }
    }

    /// <summary>
    /// Returns the bytes consumed, always a multiple of 13. A record whose DLC exceeds 8 is skipped
    /// whole, so the records behind it are still parsed.
    /// </summary>
    private int ParseAndEnqueue(byte[] buffer, int length)
    {
        var offset = 0;

        while (length - offset >= EbyteE02FrameParser.FrameSize)
        {
            // A bad record still counts as consumed, so one corrupt header cannot stall the
            // stream.
            if (!TryParseFrame(buffer.AsSpan(offset, EbyteE02FrameParser.FrameSize), out var frame))
            {
                offset += EbyteE02FrameParser.FrameSize;
                continue;
            }

            // If a write fails, one queued frame is removed and the write is retried. If the queue
            // has nothing to remove, this frame is abandoned.
            while (!_frameQueue.Writer.TryWrite(frame))
            {
                if (!_frameQueue.Reader.TryRead(out _))
                {
                    break;
                }
            }

            offset += EbyteE02FrameParser.FrameSize;
        }

        return offset;
    }

    private static bool TryParseFrame(ReadOnlySpan<byte> slice, out CanFrame frame)
    {
        // For example, 0xC3 gives extended = true, remote = true and DLC = 3.
        var info = slice[0];
        var isExtended = (info & 0x80) != 0;
        var isRemote = (info & 0x40) != 0;
        var dlc = info & 0x0F;

        if (dlc > 8)
        {
            frame = default;
            return false;
        }

        // The ID is read big-endian from bytes 1–4 and is not masked to 11 or 29 bits.
        var id = BinaryPrimitives.ReadUInt32BigEndian(slice.Slice(1, 4));
        // Copied out because later packets overwrite the receive buffer.
        var data = new byte[dlc];
        // Only the first DLC bytes of the 8-byte data field are kept, and the padding after them
        // is ignored.
        slice.Slice(5, dlc).CopyTo(data);

        frame = new CanFrame(id, data, isExtended, isRemote, false);
        return true;
    }

    private sealed class EbyteE02Channel(EbyteE02CanDevice device, CanChannelConfig config) : CanChannelBase(config)
    {
        protected override async ValueTask SendFrameAsync(CanFrame frame, CancellationToken cancellationToken = default)
        {
            if (frame.IsCanFd)
            {
                throw new CanSendException(Config.Index, "ECAN-E02 不支持 CAN FD");
            }

            // Each frame goes out as its own 13-byte transport send, and sends are never batched.
            var destination = new byte[EbyteE02FrameParser.FrameSize];
            EbyteE02FrameParser.WriteFrame(frame, destination);

            try
            {
                await device._transport
                    .SendAsync(destination, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not CanSendException)
            {
                // Transport failures are wrapped with the channel index, while cancellation and
                // existing CanSendExceptions pass through unchanged.
                throw new CanSendException(Config.Index, "通过传输层发送 CAN 帧失败", ex);
            }
        }

        public override ValueTask UpdateBaudRateAsync(CanBaudRate baudRate, CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException("ECAN-E02 波特率需通过设备上位机或网页配置，不支持运行时修改");
        }

        protected override ValueTask ClearHardwareBufferAsync(CancellationToken cancellationToken)
        {
            // The queue is shared by the whole device, so clearing it discards every pending
            // received frame.
            while (device._frameQueue.Reader.TryRead(out _))
            {
            }

            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Reading never blocks. It returns between 0 and buffer.Length frames, depending on what
        /// is queued at that moment.
        /// </summary>
        protected override int ReadFrames(Span<CanFrame> buffer, CancellationToken cancellationToken)
        {
            var count = 0;

            while (count < buffer.Length)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (device._frameQueue.Reader.TryRead(out var frame))
                {
                    buffer[count++] = frame;
                    continue;
                }

                // The error is checked only once the queue is empty, so frames received before the
                // failure are still delivered first.
                var error = device._receiveError;
                if (error is not null)
                {
                    throw new CanChannelException(Config.Index, "以太网接收循环已终止", error);
                }

                break;
            }

            return count;
        }
    }
}
