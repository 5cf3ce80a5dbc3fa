/*
 * Wraps an S7.Net Plc to connect to an S7 controller, track its connection and run state, and read
 * and write data-block values. A 100 ms timer polls the library's connection flag and the
 * controller status. It raises events from S7PlcEvents on each change and, when enabled, drives a
 * bounded series of reconnection attempts. Watches add per-address polling timers that push values
 * to callbacks. Reads range from typed single-address calls, through ReadValue's type dispatch, to
 * batch reads that merge nodes into few contiguous byte reads. Batch writes merge adjacent nodes
 * into blocks capped at MAX_READ_CHUNK_SIZE bytes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using S7.Net;
using S7.Net.Types;
using SolleRa.S7.Extensions;

namespace SolleRa.S7;

/// <summary>
/// 表示S7 PLC设备的主类，提供连接、读写操作等功能
/// </summary>
public class S7Plc: S7PlcEvents, IDisposable
{
    /// <summary>
    /// The underlying S7.Net connection; every read and write in this class goes through it. It is
    /// created once by a constructor, closed for disconnects and reconnects, and released by
    /// Dispose.
    /// </summary>
    private readonly Plc _plc;
    /// <summary>
    /// Status-polling timer created by InitTimer on each connect. It is replaced rather than
    /// reused, and the cleanup methods set it to null so a later connect starts a new one.
    /// </summary>
    private Timer _timer;

    /// <summary>
    /// Last connection state reported through events; volatile because timer callbacks on pool
    /// threads read and write it. It can lag _plc.IsConnected until the next tick reconciles the
    /// two.
    /// </summary>
    private volatile bool _connected;
    /// <summary>
    /// Set by Dispose(bool); the status tick checks it and does nothing once it is set.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Whether a lost connection starts TryReconnectAsync; off until UseAutoReconnection turns it
    /// on.
    /// </summary>
    private bool _autoReconnect;
    /// <summary>
    /// Attempts since the last successful connection. It is cleared only when
    /// HandleConnectionStateChangeAsync sees a connection, so after MAX_RECONNECTION_ATTEMPTS
    /// failures no new run starts until a connection is made another way, such as a manual
    /// ConnectAsync.
    /// </summary>
    private int _reconnectionAttempts;
    /// <summary>
    /// Pause between attempts inside TryReconnectAsync.
    /// </summary>
    private TimeSpan _reconnectionDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Cap on consecutive attempts as counted by _reconnectionAttempts.
    /// </summary>
    private const int MAX_RECONNECTION_ATTEMPTS = 10;
    
    /// <summary>
    /// 启用或禁用自动重连功能。
    /// </summary>
    /// <param name="enable">是否启用自动重连，默认为true。</param>
    /// <param name="reconnectionDelay">重连尝试之间的延迟时间，默认为1秒。</param>
    public void UseAutoReconnection(bool enable = true, TimeSpan? reconnectionDelay = null)
    {
        _autoReconnect = enable;
        // A null delay keeps the current value, so calling with only enable set does not undo a
        // delay chosen earlier.
        if (reconnectionDelay.HasValue)
        {
            _reconnectionDelay = reconnectionDelay.Value;
        }
    }

    private void InitTimer()
    {
        // Disposing the previous timer first means repeated Connect or ConnectAsync calls leave a
        // single status poller running.
        _timer?.Dispose();
        
        // The first tick fires at once (due time 0), then every 100 ms. Because the lambda is
        // async void, the timer does not wait for one check to finish before the next tick, so
        // checks can overlap when a status read takes longer than 100 ms.
        _timer = new Timer(
            async void (_) => await CheckConnectionStatusAsync(), 
            null, 
            0, 
            100
        );
    }

    /// <summary>
    /// One timer tick: reconciles _connected with the library's IsConnected, raising connect or
    /// disconnect events on a change, and, while connected, reads the controller status. Any
    /// exception is reported through OnErrorHandler. If auto-reconnection is on and the connection
    /// is not marked up, a reconnection run also starts from here.
    /// </summary>
    private async Task CheckConnectionStatusAsync()
    {
        // Ticks that fire after Dispose has begun stop here.
        if (_disposed) return;

        try
        {
            var isConnected = _plc.IsConnected;
            await HandleConnectionStateChangeAsync(isConnected);

            if (isConnected)
            {
                await CheckPlcStatusAsync();
            }
        }
        catch (Exception ex)
        {
            OnErrorHandler(ex);

            // 尝试重新连接
            if (_autoReconnect && !_connected)
            {
                await TryReconnectAsync();
            }
        }
    }

    /// <summary>
    /// Acts only on edges: when the observed state equals _connected it returns at once, so events
    /// fire once per transition rather than on every tick. On a drop it raises the disconnected
    /// event. With auto-reconnection on, it awaits TryReconnectAsync, so its caller (a tick,
    /// Connect or ConnectAsync) waits through the whole reconnection run.
    /// </summary>
    private async Task HandleConnectionStateChangeAsync(bool isConnected)
    {
        if (isConnected == _connected) return;

        // Updated before the events so handlers, and ConnectAsync called from a reconnection run,
        // already see the new state.
        _connected = isConnected;

        if (isConnected)
        {
            OnConnectedHandler(EventArgs.Empty);
            // The only place the counter is cleared, so each fresh drop gets the full
            // MAX_RECONNECTION_ATTEMPTS budget.
            _reconnectionAttempts = 0; // 成功连接后重置重连计数
        }
        else
        {
            OnDisconnectedHandler(EventArgs.Empty);

            // 断开连接时尝试重连
            if (_autoReconnect)
            {
                await TryReconnectAsync();
            }
        }
    }

    /// <summary>
    /// Reads the controller status byte. Only when it differs from the stored byte does it store it
    /// and let UpdatePlcStatus raise events, so a steady status raises nothing. Read failures are
    /// reported, and the old byte is kept for the next tick to compare against.
    /// </summary>
    private async Task CheckPlcStatusAsync()
    {
        try
        {
            var currentStatus = await _plc.ReadStatusAsync();

            if (currentStatus == _status) return;

            _status = currentStatus;

            UpdatePlcStatus();
        }
        catch (Exception ex)
        {
            OnErrorHandler(ex);
        }
    }

    /// <summary>
    /// Raises running or stopped according to IsRunning for the new byte, then the status-changed
    /// event with the raw byte. Status 0x0F also closes the library connection before the status
    /// event, so the next tick's connection check runs against a closed connection.
    /// </summary>
    private void UpdatePlcStatus()
    {
        if (IsRunning)
        {
            OnRunningHandler(EventArgs.Empty);
        }
        else
        {
            OnStopedHandler(EventArgs.Empty);
        }

        if (_status == 0x0F)
        {
            _plc.Close();
        }

        OnStatusChangedHandler(_status);
    }

    /// <summary>
    /// Loops while not connected, auto-reconnection is still on and the attempt budget is not used
    /// up. Each pass closes the connection and calls ConnectAsync; on failure it reports the error
    /// and waits _reconnectionDelay. Example: with the default 1 s delay and ten failures, the run
    /// lasts about ten seconds plus connect time, and each ConnectAsync is bounded by its 3 s
    /// default timeout.
    /// </summary>
    private async Task TryReconnectAsync()
    {
        while (!  _connected && _autoReconnect && _reconnectionAttempts < MAX_RECONNECTION_ATTEMPTS)
        {
            // Pre-increment makes the attempt number 1-based: the first pass counts and logs as
            // attempt 1.
            var attempt = ++_reconnectionAttempts;

            try
            {
                // Closing first means every attempt opens from a closed state.
                _plc.Close();

                // ConnectAsync re-runs InitTimer and takes _connectionSemaphore. It returns
                // without opening if another path has already set _connected.
                await ConnectAsync();

                // Checked explicitly because ConnectAsync can return without throwing while the
                // library still reports no connection; in that case the loop waits and tries
                // again.
                if (_connected)
                {
                    Console.WriteLine($"重连成功，尝试次数：{attempt}");
                    break;
                }
            }
            catch (Exception ex)
            {
                OnErrorHandler(ex);
                Console.WriteLine($"第{_reconnectionAttempts}次重连失败：{ex.Message}");
            }

            // 等待一小段时间再尝试重连
            await Task.Delay(_reconnectionDelay);
        }
    }
    
    /// <summary>
    /// 获取底层的S7.Net.Plc实例
    /// </summary>
    /// <returns>底层的S7.Net.Plc实例</returns>
    public Plc GetPlc()
    {
        // Returns the instance this class itself uses, so calls made on it directly bypass the
        // connection checks and events here.
        return _plc;
    }
    
    /// <summary>
    /// 获取或设置PLC的配置信息
    /// </summary>
    public S7PlcConfig Config { get; set; }
    
    /// <summary>
    /// 获取PLC是否正在运行（仅测试过1200 1500）
    /// </summary>
    public bool IsRunning
    {
        get
        {
            // A status byte left over from before a disconnect never reports running while
            // _connected is false.
            if (!_connected) return false;
            // Only status bytes 0x01 and 0x08 count as running; any other value, including the
            // initial 0, counts as stopped.
            return _status is 0x01 or 0x08 ;
        }
    }
    
    /// <summary>
    /// 获取PLC是否已连接
    /// </summary>
    public bool IsConnected => _connected;

    /// <summary>
    /// 获取PLC名称
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// 初始化S7Plc实例
    /// </summary>
    public S7Plc(CpuType cpuType, string ip, short rack = 0, short slot = 1, string name = null)
    {
        // CPU type, address, rack and slot go straight to the library; rack 0 and slot 1 are this
        // overload's defaults.
        _plc = new Plc(cpuType, ip, rack, slot);
        // Without a name, the name is "S7PLC_" followed by the IP string.
        Name = name ?? "S7PLC_" + ip;
    }

    /// <summary>
    /// 通过配置初始化S7Plc实例
    /// </summary>
    /// <param name="config">连接配置</param>
    public S7Plc(S7PlcConfig config)
    {
        // Config is kept for callers. The connection is built from its fields at this point, so
        // later changes to Config do not reach _plc.
        Config = config;
        // The device type name in the config is mapped to a CpuType by DeviceCpuMapping.
        _plc = new Plc(
            DeviceCpuMapping.GetCpuTypeFromDeviceName(config.Type),
            config.Ip,
            config.Rack,
            config.Slot
        );
        Name = config.Name ?? "S7PLC_" + config.Ip;
    }

    // 添加一个用于信号量的对象来确保只执行一次连接操作
    private readonly SemaphoreSlim _connectionSemaphore = new(1, 1);
    /// <summary>
    /// Last status byte read by CheckPlcStatusAsync; it starts at 0, which IsRunning treats as not
    /// running. The semaphore declared just above serializes ConnectAsync and DisconnectAsync.
    /// </summary>
    private byte _status;

    /// <summary>
    /// 以同步方式连接到PLC设备
    /// </summary>
    public void Connect()
    {
        // Starts the status timer before opening, so ticks may already run while Open blocks. Open
        // failures propagate to the caller without being reported, and this method does not take
        // _connectionSemaphore.
        InitTimer();
        _plc.Open();
        // Blocking on the task also blocks through any reconnection run it starts. That only
        // happens if a previous connection was still marked up.
        HandleConnectionStateChangeAsync(_plc.IsConnected).GetAwaiter().GetResult();
    }

    /// <summary>
    /// 以异步方式连接到PLC设备
    /// </summary>
    /// <param name="timeoutSeconds">连接超时时间（秒）</param>
    /// <exception cref="TimeoutException">连接超时时抛出</exception>
    /// <exception cref="Exception">连接失败时抛出</exception>
    public async Task ConnectAsync(int timeoutSeconds = 3)
    {
        // 确保连接操作的线程安全
        await _connectionSemaphore.WaitAsync();

        // Inside the semaphore, an instance already marked connected returns at once. Otherwise
        // the status timer is restarted, BeforeConnecting fires and OpenAsync runs under a timeout
        // token. The finally raises AfterConnecting with the final _connected flag on every path,
        // including the early return, and then releases the semaphore.
        try
        {
            if (_connected) return;

            InitTimer();
            BeforeConnectingHandler(EventArgs.Empty);

            // The default of 3 gives a three-second token. It only bounds OpenAsync, not the state
            // handling that follows.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)))
            {
                await _plc.OpenAsync(cts.Token);
                // Goes through the edge handler so the connected event and counter reset happen
                // just as for a tick-detected connection. If a tick already saw the connection,
                // this call finds no change and raises nothing.
                await HandleConnectionStateChangeAsync(_plc.IsConnected);
            }
        }
        catch (OperationCanceledException)
        {
            // Token cancellations surface as TimeoutException and, unlike other failures, are not
            // reported through OnErrorHandler. The generic catch below does not see this
            // exception, because an exception thrown from one catch clause is not handled by its
            // sibling clauses.
            throw new TimeoutException($"连接超时，已超过{timeoutSeconds}秒");
        }
        catch (Exception ex)
        {
            // Every other open failure is reported, then rethrown wrapped so callers get one
            // exception type with the cause inside.
            OnErrorHandler(ex);
            throw new Exception("PLC连接失败", ex);
        }
        finally
        {
            AfterConnectingHandler(_connected);
            _connectionSemaphore.Release();
        }
    }

    /// <summary>
    /// 以异步方式断开与PLC设备的连接
    /// </summary>
    public async Task DisconnectAsync()
    {
        // Takes the same semaphore as ConnectAsync, so a disconnect cannot interleave with an open
        // in progress.
        await _connectionSemaphore.WaitAsync();

        try
        {
            // Returns without closing when the class has the PLC marked disconnected, whatever the
            // library's own flag says.
            if (!_connected) return;

            // 先释放资源再关闭连接，防止在关闭过程中触发的检查导致问题
            await CleanupConnectionResourcesAsync();
        }
        finally
        {
            _connectionSemaphore.Release();
        }
    }

    /// <summary>
    /// 以同步方式断开与PLC设备的连接
    /// </summary>
    public void Disconnect()
    {
        // Checks the library flag rather than _connected and does not take the semaphore.
        // Afterwards it copies the library flag into _connected directly, so no disconnected event
        // is raised and no reconnection starts from here.
        if (_plc.IsConnected)
        {
            CleanupConnectionResources();
        }

        _connected = _plc.IsConnected;
    }

    /// <summary>
    /// Clears _connected directly rather than through the edge handler, so this path raises no
    /// disconnected event. Unlike the synchronous variant, it does not call DisposeHeartbeat.
    /// </summary>
    private async Task CleanupConnectionResourcesAsync()
    {
        if (_timer != null)
        {
            await _timer.DisposeAsync();
            _timer = null;
        }

        _plc.Close();
        _connected = false;
    }

    private void CleanupConnectionResources()
    {
        // This variant also tears down the heartbeat through the DisposeHeartbeat extension and
        // leaves _connected for Disconnect to set.
        _timer?.Dispose();
        _timer = null;
        this.DisposeHeartbeat();
        _plc.Close();
    }

    /// <summary>
    /// 释放PLC占用的资源
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// 释放PLC占用的资源
    /// </summary>
    /// <param name="disposing">是否释放托管资源</param>
    protected virtual void Dispose(bool disposing)
    {
        // Repeated Dispose calls return here. Managed cleanup covers the status timer, every watch
        // timer, the connection semaphore, the heartbeat and the library connection; _disposed is
        // set last either way.
        if (_disposed) return;

        if (disposing)
        {
            _timer?.Dispose();
            // Watch timers are disposed, while the watch dictionaries keep their entries.
            foreach (var watchTimer in _watchTimers.Values) watchTimer.Dispose();
            _connectionSemaphore.Dispose();
            this.DisposeHeartbeat();
            ((IDisposable)_plc)?.Dispose();
        }

        _disposed = true;
    }

    /// <summary>
    /// Node-to-model map used by Watch and UnWatch: one model per node (by the node's equality),
    /// holding that node's callbacks and read settings.
    /// </summary>
    private readonly ConcurrentDictionary<S7PlcNode, WatchModel> _watchModelsCache = new();
    /// <summary>
    /// Address key "DB{db}.{offset}" to the model whose callbacks the poller runs. The first model
    /// registered for an address stays here; models registered later only add their callbacks to
    /// it.
    /// </summary>
    private readonly Dictionary<string, WatchModel> _watchCallbacks = new();
    /// <summary>
    /// One polling timer per address key, created by InitWatchTimer and removed by RemoveWatch.
    /// </summary>
    private readonly Dictionary<string, Timer> _watchTimers = new();
    /// <summary>
    /// Last value delivered for each key, which IgnoreSame compares against to drop repeats.
    /// </summary>
    private readonly Dictionary<string, object> _watchCachedValues = new();
    /// <summary>
    /// Shared by all watch timers, so at most one watch read runs at a time no matter how many
    /// addresses are watched.
    /// </summary>
    private readonly SemaphoreSlim _watchSemaphore = new(1,1);

    /// <summary>
    /// 监视指定节点的数据变化
    /// </summary>
    /// <param name="node">要监视的PLC节点</param>
    /// <param name="cb">数据变化时的回调方法</param>
    public void Watch(S7PlcNode node, WatchModel.WatchCallbackDelegate<object> cb)
    {
        // Registers cb for node. A known node gains the callback unless an equal delegate is
        // already there; a new node gets a model copied from its fields. In both cases AddWatch
        // then merges into the per-address registry and starts a poller if none exists yet.
        ArgumentNullException.ThrowIfNull(node);
        ArgumentNullException.ThrowIfNull(cb);
        
        // Scans with Equals over all entries instead of a key lookup. A default pair, whose model
        // is null, means the node is new.
        var keyValuePair = _watchModelsCache.FirstOrDefault(x => x.Key.Equals(node));
        var model = keyValuePair.Value;
        
        if (model != null)
        {
            if (model.Callbacks.Contains(cb)) return;
            
            model.Callbacks.Add(cb);
        }
        else
        {
            model = new WatchModel
            {
                Offset = node.Offset,
                Db = node.Db,
                Title = node.Title,
                BitLength = node.BitLength,
                Type = node.Type,
                Callbacks = [cb]
            };
            
            // TryAdd keeps an entry an equal node may have added in the meantime; the model built
            // here is still passed to AddWatch below.
            _watchModelsCache.TryAdd(node, model);
        }
            
        AddWatch(node.Db, model);
    }

    /// <summary>
    /// 取消监视指定节点的数据变化
    /// </summary>
    /// <param name="node">要取消监视的PLC节点</param>
    public void UnWatch(S7PlcNode node)
    {
        // RemoveWatch drops the whole address key, so callbacks registered through other nodes
        // with the same DB and offset stop too, while their entries in _watchModelsCache stay.
        if (_watchModelsCache.TryGetValue(node, out var model))
        {
            RemoveWatch(node.Db, model);
            _watchModelsCache.TryRemove(node, out _);
        }
    }

    #region Private Watch Method

    /// <summary>
    /// 添加一个监视项
    /// </summary>
    /// <param name="dbNumber">数据块编号</param>
    /// <param name="model">监视模型</param>
    internal void AddWatch(int dbNumber, WatchModel model)
    {
        // The key ignores type, length and title: nodes with equal DB and offset share one key,
        // one timer and the first model's read settings. Example: DB 3 and offset "4.0" give
        // "DB3.4.0".
        var key = $"DB{dbNumber}.{model.Offset}";

        // Callbacks are merged into the existing model because the running timer's closure holds
        // that model and reads its Callbacks on every tick.
        if (_watchCallbacks.ContainsKey(key))
        {
            foreach (var callback in model.Callbacks)
            {
                if (!_watchCallbacks[key].Callbacks.Contains(callback))
                {
                    _watchCallbacks[key].Callbacks.Add(callback);
                }
            }
        }
        else
        {
            _watchCallbacks[key] = model;
        }

        // Does nothing when a timer for the key already exists.
        InitWatchTimer(dbNumber, key, model);
    }

    /// <summary>
    /// 移除一个监视项
    /// </summary>
    /// <param name="dbNumber">数据块编号</param>
    /// <param name="model">监视模型</param>
    internal void RemoveWatch(int dbNumber, WatchModel model)
    {
        // Same key formula as AddWatch, so removal is by address alone.
        var key = $"DB{dbNumber}.{model.Offset}";

        if (_watchTimers.TryGetValue(key, out var timer))
        {
            timer.Dispose();
            _watchTimers.Remove(key);
        }

        _watchCallbacks.Remove(key);
        _watchCachedValues.Remove(key);
    }

    /// <summary>
    /// 为监视项创建轮询定时器
    /// </summary>
    private void InitWatchTimer(int dbNumber, string key, WatchModel wm)
    {
        // Repeated registrations for one address return here, keeping the first timer and its
        // interval.
        if (_watchTimers.ContainsKey(key)) return;

        // Each tick (the first at once, then every wm.Interval ms) reads through ReadValue on the
        // pool and hands the value to every callback. With IgnoreSame, a value equal to the last
        // delivered one is dropped. The first read always goes out because nothing is cached yet,
        // and a cached null never suppresses. An exception from one callback does not stop the
        // rest, and read exceptions end the tick silently.
        _watchTimers[key] = new Timer(async _ =>
        {
            // Ticks do nothing unless the PLC is marked connected, the library reports a
            // connection and the last status counts as running, so watches fall silent while the
            // controller is stopped.
            if (!IsRunning || !IsConnected || !_plc.IsConnected) return;

            await _watchSemaphore.WaitAsync();
            try
            {
                try
                {
                    // ReadValue returns type defaults on most failures, so a failed read usually
                    // arrives here as a default value, such as 0 or false, and is delivered like a
                    // real reading.
                    var value = await Task.Run(() => ReadValue(dbNumber, wm.Offset, wm.BitLength, wm.Type));

                    // 值未变化时跳过回调
                    if (wm.IgnoreSame && _watchCachedValues.TryGetValue(key, out var cachedValue) &&
                        cachedValue != null && cachedValue.Equals(value))
                        return;

                    // Cached before the callbacks run, so a callback that throws does not cause
                    // the same value to be delivered again under IgnoreSame.
                    _watchCachedValues[key] = value;

                    foreach (var callback in wm.Callbacks)
                    {
                        try
                        {
                            callback(value);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                _watchSemaphore.Release();
            }
        }, null, 0, wm.Interval);
    }

    private static bool TryGetDataType(string areaType, out DataType dataType)
    {
        // Maps an area letter to the library's DataType after trimming and upper-casing. Unknown
        // or null input yields DataBlock with a false result: " m " gives Memory and true, while
        // "X" gives DataBlock and false.
        dataType = areaType?.Trim().ToUpper() switch
        {
            "DB" => DataType.DataBlock,
            "I" => DataType.Input,
            "Q" => DataType.Output,
            "M" => DataType.Memory,
            _ => DataType.DataBlock,
        };
        return areaType?.Trim().ToUpper() is "DB" or "I" or "Q" or "M";

    }

    /// <summary>
    /// 解析节点的偏移量
    /// </summary>
    /// <param name="offsetString"></param>
    /// <param name="byteOffset"></param>
    /// <param name="bitOffset"></param>
    /// <returns></returns>
    private bool TryParseOffset(string offsetString, out int byteOffset, out int bitOffset)
    {
        // Splits "byte[.bit]" into numbers and accepts an optional case-insensitive DBX prefix
        // that is followed by a digit. Examples: "DBX12.3" gives 12 and 3; "12" gives 12 and 0;
        // "12.8" fails because bits run from 0 to 7; empty or null fails. Only the first two
        // dot-separated parts are examined.
        byteOffset = 0;
        bitOffset = 0;
        
        if (string.IsNullOrWhiteSpace(offsetString))
            return false;

        // 处理DB前缀的情况 (如 DBX12.0)
        var cleanedOffset = offsetString;
        // The digit check leaves strings such as "DBXA" untouched, so they then fail the integer
        // parse.
        if (cleanedOffset.Length > 3 && 
            cleanedOffset.Substring(0, 3).Equals("DBX", StringComparison.OrdinalIgnoreCase) &&
            char.IsDigit(cleanedOffset[3]))
        {
            cleanedOffset = cleanedOffset.Substring(3);
        }
        
        // 检查是否包含小数点(bool类型通常用 "字节.位" 格式)
        var parts = cleanedOffset.Split('.');
        if (!int.TryParse(parts[0], out byteOffset))
            return false;
            
        if (parts.Length > 1)
        {
            if (!int.TryParse(parts[1], out bitOffset) || bitOffset < 0 || bitOffset > 7)
                return false;
        }
        
        return true;
    }

    /// <summary>
    /// 判断当前节点是否与前一个节点连续
    /// </summary>
    /// <param name="previousNode"></param>
    /// <param name="currentNode"></param>
    /// <param name="previousByteOffset"></param>
    /// <param name="previousBitOffset"></param>
    /// <returns></returns>
    private bool IsNodeContiguous(S7PlcNode previousNode, S7PlcNode currentNode, 
        int previousByteOffset, int previousBitOffset)
    {
        // Decides whether currentNode directly follows the previous node, so ReadStruct can fold
        // both into one batch read. Both must share DB and type name; the previous offsets come
        // from the caller while the current one is parsed here. Bools must be one bit apart across
        // byte edges: 4.7 and 5.0 are bit positions 39 and 40, so they are contiguous.
        if (previousNode == null || currentNode == null)
            return false;
            
        // 检查DB块号和数据类型是否相同
        if (previousNode.Db != currentNode.Db || 
            previousNode.Type != currentNode.Type)
            return false;
            
        // 获取当前节点的偏移信息
        if (!TryParseOffset(currentNode.Offset, out int currentByteOffset, out int currentBitOffset))
            return false;
            
        // 判断节点是否为布尔类型
        bool isPreviousNodeBool = previousNode.Type.Equals("Bool", StringComparison.OrdinalIgnoreCase) || 
                                previousNode.Type.Equals("System.Boolean", StringComparison.OrdinalIgnoreCase) ||
                                TypeHelper.ConvertTiaTypeToCSharpType(previousNode.Type) == typeof(bool);
            
        // 针对布尔类型的特殊处理
        if (isPreviousNodeBool)
        {
            // 计算前一个布尔值的绝对位偏移
            int previousAbsoluteBitOffset = previousByteOffset * 8 + previousBitOffset;
            
            // 计算当前布尔值的绝对位偏移
            int currentAbsoluteBitOffset = currentByteOffset * 8 + currentBitOffset;
            
            // 检查位是否连续
            return previousAbsoluteBitOffset + 1 == currentAbsoluteBitOffset;
        }
        else
        {
            // 对于非布尔类型，检查字节偏移是否连续
            int typeLength = TypeHelper.GetTypeLength(previousNode.Type);
            
            // Types without a known length never batch. Otherwise both offsets must sit on bit 0
            // and lie one type length apart: with a length of 4, offsets 10 and 14 are contiguous,
            // while 10 and 12 are not.
            if (typeLength <= 0)
                return false;
                
            // 对于非布尔类型，位偏移必须为0
            if (previousBitOffset != 0 || currentBitOffset != 0)
                return false;
                
            // 检查字节偏移是否连续
            return previousByteOffset + typeLength == currentByteOffset;
        }
    }

    /// <summary>
    /// 生成地址
    /// </summary>
    /// <param name="dbNumber"></param>
    /// <param name="offset"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    private string GenAddress<T>(int dbNumber, string offset)
    {
        // Builds an S7.Net address from the DB number, a size letter chosen from T, and the offset
        // exactly as given. For DB 5 and "12": float gives "DB5.DBD12" and short gives
        // "DB5.DBW12". A bool gives "DB5.DBX12", so the caller must include the bit. Other types,
        // such as string, throw ArgumentException.
        var head = $"DB{dbNumber}.DB";
        string end = Type.GetTypeCode(typeof(T)) switch
        {
            TypeCode.Boolean => "X",
            TypeCode.SByte or TypeCode.Byte => "B",
            TypeCode.Int16 or TypeCode.UInt16 => "W",
            TypeCode.Int32 or TypeCode.UInt32 or TypeCode.Single => "D",
            TypeCode.Int64 or TypeCode.UInt64 => "L",
            TypeCode.Double => "G",
            _ => throw new ArgumentException($"不支持的类型: {typeof(T)}")
        };
        return head + end + offset;
    }
    #endregion

    #region Read Method

    /// <summary>
    /// 从S7 PLC读取布尔值
    /// </summary>
    /// <param name="dbNumber">数据块编号</param>
    /// <param name="offset">偏移量</param>
    /// <returns>读取的布尔值，如果未连接则返回false</returns>
    public bool ReadBool(int dbNumber, string offset)
    {
        // The short-circuit returns false without a read when the library is not connected. The
        // offset must carry the bit: DB 1 and "0.3" give "DB1.DBX0.3".
        return _plc.IsConnected && (bool)_plc.Read($"DB{dbNumber}.DBX{offset}");
    }

    /// <summary>
    /// 从S7 PLC读取浮点值
    /// </summary>
    /// <param name="dbNumber">数据块编号</param>
    /// <param name="offset">偏移量</param>
    /// <returns>读取的浮点值，如果未连接则返回0</returns>
    public float ReadFloat(int dbNumber, string offset)
    {
        // The double word arrives as uint and is passed through the ConvertToFloat extension. When
        // disconnected, 0 is returned without a read; read exceptions propagate.
        return !_plc.IsConnected ? 0.0f : ((uint)_plc.Read(GenAddress<float>(dbNumber, offset))).ConvertToFloat();
    }

    /// <summary>
    /// 从S7 PLC读取双精度浮点值
    /// </summary>
    /// <param name="dbNumber">数据块编号</param>
    /// <param name="offset">偏移量</param>
    /// <returns>读取的双精度浮点值</returns>
    public double ReadDouble(int dbNumber, string offset)
    {
        if (!_plc.IsConnected)
            return 0.0;

        // Only the byte part of the offset is used; "12.0" reads from byte 12.
        var d = _plc.ReadBytes(DataType.DataBlock, dbNumber, int.Parse(offset.Split('.')[0]), 8);
        // Utils.GetDouble decodes the eight bytes from index 0.
        return Utils.GetDouble(d, 0);
    }

    /// <summary>
    /// 从S7 PLC读取短整型值
    /// </summary>
    /// <param name="dbNumber">数据块编号</param>
    /// <param name="offset">偏移量</param>
    /// <returns>读取的短整型值，如果未连接则返回0</returns>
    public short ReadShort(int dbNumber, string offset)
    {
        // Reads a DBW word as ushort and passes it through ConvertToShort; 0 when disconnected.
        return _plc.IsConnected ?
            ((ushort)_plc.Read(GenAddress<short>(dbNumber, offset))).ConvertToShort() : (short)0;
    }

    /// <summary>
    /// 从S7 PLC读取双字整型值
    /// </summary>
    /// <param name="dbNumber">数据块编号</param>
    /// <param name="offset">偏移量</param>
    /// <returns>读取的双字整型值，如果未连接则返回0</returns>
    public int ReadDInt(int dbNumber, string offset)
    {
        // Reads a DBD double word as uint and passes it through ConvertToInt; 0 when disconnected.
        return _plc.IsConnected ?
            ((uint)_plc.Read(GenAddress<int>(dbNumber, offset))).ConvertToInt() : 0;
    }

    /// <summary>
    /// 从S7 PLC读取无符号短整型值
    /// </summary>
    /// <param name="dbNumber">数据块编号</param>
    /// <param name="offset">偏移量</param>
    /// <returns>读取的无符号短整型值，如果读取失败则返回0</returns>
    public ushort ReadUInt(int dbNumber, string offset)
    {
        // The library's word value is cast straight to ushort, with no further conversion.
        return !_plc.IsConnected ? (ushort)0 : (ushort)_plc.Read(GenAddress<ushort>(dbNumber, offset));
    }

    /// <summary>
    /// 从S7 PLC读取无符号双字整型值
    /// </summary>
    /// <param name="dbNumber">数据块编号</param>
    /// <param name="offset">偏移量</param>
    /// <returns>读取的无符号双字整型值，如果读取失败则返回0</returns>
    public uint ReadUDInt(int dbNumber, string offset)
    {
        return !_plc.IsConnected ? 0U : (uint)_plc.Read(GenAddress<uint>(dbNumber, offset));
    }

    /// <summary>
    /// 从S7 PLC读取字符串值
    /// </summary>
    /// <param name="dbNumber">数据块编号</param>
    /// <param name="offset">偏移量</param>
    /// <param name="length">字符串最大长度，默认为254</param>
    /// <returns>读取的字符串值，如果未连接则返回空字符串</returns>
    public string ReadString(int dbNumber, int offset, int length = 254)
    {
        // Reads with VarType.S7String and the given length, then strips NUL characters; the offset
        // here is a plain byte index.
        return _plc.IsConnected ? ((string)_plc.Read(DataType.DataBlock, dbNumber, offset, VarType.S7String, length)).Replace("\0", "") : string.Empty;
    }

    /// <summary>
    /// 从S7 PLC读取字符数组并转换为字符串
    /// </summary>
    /// <param name="dbNumber">数据块编号</param>
    /// <param name="offset">偏移量</param>
    /// <param name="length">数组长度，默认为254</param>
    /// <returns>转换后的字符串值，如果读取失败则返回空字符串</returns>
    public string ReadCharArrayAsString(int dbNumber, int offset, int length = 254)
    {
        if (!_plc.IsConnected)
            return string.Empty;

        // Reads exactly length raw bytes whatever they hold; length 10 reads 10 bytes.
        var bytes = _plc.ReadBytes(DataType.DataBlock, dbNumber, offset, length);
        // ASCII decoding turns bytes above 127 into '?', and NUL padding is removed from the
        // result.
        return Encoding.ASCII.GetString(bytes)?.Replace("\0", "");
    }

    /// <summary>
    /// 从S7 PLC读取日期时间值
    /// </summary>
    /// <param name="dbNumber">数据块编号</param>
    /// <param name="offset">偏移量</param>
    /// <returns>读取的日期时间值，如果未连接则返回默认值</returns>
    public DateTime ReadDateTime(int dbNumber, string offset)
    {
        if (!_plc.IsConnected)
            return default;

        // Reads 12 bytes at the byte part of the offset, ignoring any bit part. Byte 4, where
        // WriteDateTime stores the weekday, is not used.
        var dateAndTimeBytes = _plc.ReadBytes(DataType.DataBlock, dbNumber, int.Parse(offset.Split('.')[0]), 12);
        // The year spans two bytes, high byte first.
        var year = (dateAndTimeBytes[0] << 8) | dateAndTimeBytes[1];
        var month = dateAndTimeBytes[2];
        var day = dateAndTimeBytes[3];
        var hour = dateAndTimeBytes[5];
        var minute = dateAndTimeBytes[6];
        var second = dateAndTimeBytes[7];
        // Bytes 8 to 11 hold nanoseconds; dividing by 1,000,000 keeps whole milliseconds, so
        // 250,000,000 becomes 250. The DateTime constructor throws for impossible fields such as
        // month 0.
        var nanosecond = Utils.GetInt(dateAndTimeBytes, 8);
        return new DateTime(year, month, day, hour, minute, second, nanosecond / 1000000);
    }

    /// <summary>
    /// 从S7 PLC读取指定类型的值
    /// </summary>
    /// <param name="dbNumber">数据块编号</param>
    /// <param name="offset">偏移量</param>
    /// <param name="length">长度，对字符串有效，默认为null</param>
    /// <param name="type">TIA类型名称</param>
    /// <returns>读取的值，类型由type参数指定</returns>
    /// <exception cref="ArgumentException">当类型不支持或偏移量错误时抛出</exception>
    public object ReadValue(int dbNumber, string offset, int? length = null, string type = null)
    {
        // "char[]" and "chararray" (exact lowercase) are handled before any other step, including
        // the connection checks. They need an offset that is a plain integer, and any failure
        // yields an empty string.
        if (type == "char[]" || type == "chararray")
        {
            try
            {
                return ReadCharArrayAsString(dbNumber, int.Parse(offset), length ?? 254);
            }
            catch
            {
                return string.Empty;
            }
        }

        // Unknown or null type names fall back to object, which reaches the default arm and so
        // yields null.
        var csharpType = TypeHelper.ConvertTiaTypeToCSharpType(type) ?? typeof(object);

        // Array types are the one case thrown to the caller, because this check sits outside the
        // try.
        if (csharpType.IsArray)
            throw new ArgumentException($"类型{csharpType}不支持,请使用基础数据类型");

        // When the library is not connected, the PLC is not marked connected, or the controller is
        // not running, the type's default comes back without PLC traffic: 0 for int, "" for
        // string.
        if (!_plc.IsConnected || !IsConnected || !IsRunning)
            return GetDefaultValue(csharpType);

        try
        {
            // Each arm calls the typed reader above. Strings use the byte part of the offset, and
            // a length of null or 0 means the reader's default of 254.
            object value = csharpType switch
            {
                _ when csharpType == typeof(bool) => ReadBool(dbNumber, offset),
                _ when csharpType == typeof(short) => ReadShort(dbNumber, offset),
                _ when csharpType == typeof(ushort) => ReadUInt(dbNumber, offset),
                _ when csharpType == typeof(int) => ReadDInt(dbNumber, offset),
                _ when csharpType == typeof(uint) => ReadUDInt(dbNumber, offset),
                _ when csharpType == typeof(float) => ReadFloat(dbNumber, offset),
                _ when csharpType == typeof(double) => ReadDouble(dbNumber, offset),
                _ when csharpType == typeof(string) => int.TryParse(offset.Split('.')[0], out var start)
                    ? (length is null or 0 ? ReadString(dbNumber, start) : ReadString(dbNumber, start, length.Value))
                    : throw new ArgumentException($"类型{csharpType}的偏移量错误：{offset},请检查"),
                _ when csharpType == typeof(DateTime) => ReadDateTime(dbNumber, offset),
                _ => throw new ArgumentException($"类型{csharpType}不支持,请使用基础数据类型")
            };
            return value;
        }
        catch
        {
            // Every failure inside, including the unsupported-type and bad-offset exceptions from
            // the switch, becomes the type's default, so callers cannot tell a zero reading from a
            // failed one.
            return GetDefaultValue(csharpType);
        }
        
    }
    
    /// <summary>
    /// 当值为null的时候，为默认类型指定默认值
    /// </summary>
    /// <returns></returns>
    private static object GetDefaultValue(Type type)
    {
        // 处理值类型默认值
        if (type.IsValueType)
            return Activator.CreateInstance(type);

        // Value types get their zero instance from Activator, such as false or 0; string gets ""
        // rather than null; any other reference type gets null.
        return type == typeof(string) ? string.Empty : null;
    }

    /// <summary>
    /// 从 S7 PLC 读取原始字节数组数据。
    /// </summary>
    /// <remarks>
    /// 根据节点定义的地址区域 (Data Block) 和地址范围 (<see cref="S7PlcNode.StartAddress"/> 到 <see cref="S7PlcNode.EndAddress"/>) 读取指定数量字节的原始数据。
    /// 如果请求的字节数超出单次支持的最大范围 (<see cref="MAX_READ_CHUNK_SIZE"/>)，
    /// 根据 <paramref name="autoSplit"/> 参数决定是否自动将其拆分成多个分片进行读取。
    /// </remarks>
    /// <param name="node">
    /// 包含读取参数的节点实例 (<see cref="S7PlcNode"/>)。
    /// 必须指定 <c>Db</c>, <c>StartAddress</c>, 和 <c>EndAddress</c>。
    /// 用于确定读取的数据块(如果是DB区域)和起始/结束字节偏移。
    /// </param>
    /// <param name="autoSplit">
    /// 指示当请求的字节数超过单次读取限制时是否自动分片读取。
    /// <list type="bullet">
    /// <item><description>如果为 <c>true</c> (默认值)，超出限制的请求将被自动分割成多个小块读取，并合并结果。
    /// 这对于需要读取大量连续原始数据的场景（例如下载PLC程序块片段）很有用，但可能导致更高的总体读取延迟。</description></item>
    /// <item><description>如果为 <c>false</c>，当请求的字节数超过限制时，操作将失败。
    /// 这种情况通常表明节点定义的范围过大，需要检查节点配置。</description></item>
    /// </list>
    /// <para><strong>重要提示:</strong> 此方法的设计初衷主要是为了支持 <strong>原始字节数据的读取</strong>。</para>
    /// </param>
    /// <returns>
    /// 一个包含从 PLC 读取的原始字节数据的字节数组 (<c>byte[]</c>)。
    /// 如果节点定义无效 (例如，缺少必要的字节地址信息)，读取操作失败 (例如超出分片限制但 <paramref name="autoSplit"/> 为 false)，或者发生PLC通信错误，
    /// 则返回 <c>null</c>。
    /// </returns>
    public byte[] ReadRawBytes(S7PlcNode node, bool autoSplit = true)
    {
        // Reads the inclusive byte range StartAddress..EndAddress of node.Db. A disconnected PLC
        // throws; bad ranges and read failures are reported through OnErrorHandler and return
        // null.
        ArgumentNullException.ThrowIfNull(node);

        if (!IsConnected)
        {
            throw new InvalidOperationException("PLC未连接，无法读取原始字节。");
        }

        if (node.StartAddress < 0 || node.EndAddress < 0 || node.EndAddress < node.StartAddress)
        {
            OnErrorHandler(new ArgumentException(
                $"节点 '{node.Title}' 的 StartAddress ({node.StartAddress}) 或 EndAddress ({node.EndAddress}) 无效。"));
            return null;
        }
            
        // The range is inclusive: Start 10 and End 19 give 10 bytes.
        var totalLengthToRead = node.EndAddress - node.StartAddress + 1;
        if (totalLengthToRead <= 0)
        {
            OnErrorHandler(new ArgumentException(
                $"节点 '{node.Title}' 计算得到的请求字节长度 ({totalLengthToRead}) 无效。"));
            return null;
        }
            
        var baseOperationDesc = $"节点 '{node.Title}' (DB{node.Db}, {node.StartAddress}-{node.EndAddress}, 总计{totalLengthToRead}字节)";

        // Single-read path, taken when splitting is off or the range fits one chunk. With
        // splitting off, an oversized range is rejected rather than truncated.
        if (!autoSplit || totalLengthToRead <= MAX_READ_CHUNK_SIZE)
        {
            if (!autoSplit && totalLengthToRead > MAX_READ_CHUNK_SIZE)
            {
                OnErrorHandler(new ArgumentException(
                    $"请求字节长度 ({totalLengthToRead}) 超出单次读取最大范围 ({MAX_READ_CHUNK_SIZE})，且 autoSplit 设置为 false。操作: {baseOperationDesc}"));
                return null;
            }

            return _ReadSingleChunkRawBytesInternal(node.Db, node.StartAddress, totalLengthToRead, baseOperationDesc);
        }

        // Chunks are read one after another, each at most MAX_READ_CHUNK_SIZE bytes: 450 bytes
        // from address 0 are read as 0–199, 200–399 and 400–449.
        var resultBytes = new List<byte>(totalLengthToRead);
        var currentAddress = node.StartAddress;
        var remainingLength = totalLengthToRead;
        var chunkIndex = 0;

        while (remainingLength > 0)
        {
            var currentChunkSize = Math.Min(remainingLength, MAX_READ_CHUNK_SIZE);
            
            var chunkOpDesc = $"{baseOperationDesc}, 分块 {chunkIndex}, 地址 {currentAddress}, 大小 {currentChunkSize}";

            var chunkData = _ReadSingleChunkRawBytesInternal(node.Db, currentAddress, currentChunkSize, chunkOpDesc);

            // The first failed chunk aborts the whole read, discarding bytes already read; the
            // helper has already reported the cause.
            if (chunkData == null)
            {
                return null;
            }

            resultBytes.AddRange(chunkData);

            currentAddress += currentChunkSize;
            remainingLength -= currentChunkSize;
            chunkIndex++;
        }

        return resultBytes.ToArray();
    }
    
    /// <summary>
    /// 异步方式(Task)读取一个<see cref="S7PlcNode"/>块的原始字节数组。
    /// </summary>
    /// <param name="node">要读取的节点，必须定义了有效的DB块、起始地址和结束地址。</param>
    /// <param name="autoSplit">如果为<c>true</c>(默认值)，当字节数超过单次读取限制时自动并发分片读取；如果为<c>false</c>，超限则返回<c>null</c>。</param>
    /// <returns>包含读取的原始字节数据的字节数组；如果操作失败则返回<c>null</c>。</returns>
    public async Task<byte[]> ReadRawBytesAsync(S7PlcNode node, bool autoSplit = true)
    {
        // Same validation and single-chunk rules as ReadRawBytes, but an oversized range is split
        // into chunks whose reads start together on pool threads. The results are merged once all
        // chunks finish.
        ArgumentNullException.ThrowIfNull(node);

        if (!IsConnected)
        {
            throw new InvalidOperationException("PLC未连接，无法异步读取原始字节。");
        }

        if (node.StartAddress < 0 || node.EndAddress < 0 || node.EndAddress < node.StartAddress)
        {
            OnErrorHandler(new ArgumentException(
                $"节点 '{node.Title}' 的 StartAddress ({node.StartAddress}) 或 EndAddress ({node.EndAddress}) 无效。"));
            return null;
        }

        var totalLengthToRead = node.EndAddress - node.StartAddress + 1;
        if (totalLengthToRead <= 0)
        {
            OnErrorHandler(new ArgumentException(
                $"节点 '{node.Title}' 计算得到的请求字节长度 ({totalLengthToRead}) 无效。"));
            return null;
        }
            
        var baseOperationDesc =
            $"异步读取节点 '{node.Title}' (DB{node.Db}, {node.StartAddress}-{node.EndAddress}, 总计{totalLengthToRead}字节)";

        if (!autoSplit || totalLengthToRead <= MAX_READ_CHUNK_SIZE)
        {
            if (!autoSplit && totalLengthToRead > MAX_READ_CHUNK_SIZE)
            {
                OnErrorHandler(new ArgumentException(
                    $"请求字节长度 ({totalLengthToRead}) 超出单次读取最大范围 ({MAX_READ_CHUNK_SIZE})，且 autoSplit 设置为 false。操作: {baseOperationDesc}"));
                return null;
            }
            // Even the single read goes to the pool, because the helper calls the library's
            // synchronous ReadBytes.
            return  await Task.Run(() => 
                _ReadSingleChunkRawBytesInternal(node.Db, node.StartAddress, totalLengthToRead, baseOperationDesc));
        }

        var readTasks = new List<Task<ChunkReadResult>>();
        var currentAddress = node.StartAddress;
        var remainingLength = totalLengthToRead;
        int chunkIndex = 0;

        while (remainingLength > 0)
        {
            var currentChunkSize = Math.Min(remainingLength, MAX_READ_CHUNK_SIZE);
            // Copies are taken per iteration, so each task's lambda sees its own address and size
            // rather than the loop variables' final values.
            var captureAddress = currentAddress;
            var captureDb = node.Db;
            var captureIndex = chunkIndex;
            var captureExpectedSize = currentChunkSize;
            
            var chunkOpDesc = $"{baseOperationDesc}, 并发分块 {captureIndex}, 地址 {captureAddress}, 大小 {captureExpectedSize}";
                
            readTasks.Add(Task.Run(() =>
            {
                var data = _ReadSingleChunkRawBytesInternal(captureDb, captureAddress, captureExpectedSize, chunkOpDesc);
                return new ChunkReadResult
                {
                    Index = captureIndex, Data = data, ExpectedSize = captureExpectedSize, OperationDescription = chunkOpDesc
                };
            }));

            currentAddress += currentChunkSize;
            remainingLength -= currentChunkSize;
            chunkIndex++;
        }

        try
        {
            // Waits for every chunk, including those after a failed one. The helper turns failures
            // into null instead of throwing, so the catch below handles only unexpected errors.
            var results = await Task.WhenAll(readTasks);

            var finalResultBytes = new List<byte>(totalLengthToRead);
            var hadError = false;
            
            // Results are sorted by Index so bytes join in address order. The first null or
            // wrong-sized chunk makes the whole result null.
            foreach (var result in results.OrderBy(r => r.Index))
            {
                if (result.Data == null)
                {
                    hadError = true;
                    break;
                }
                if (result.Data.Length != result.ExpectedSize)
                {
                    OnErrorHandler(new Exception($"异步并发读取分块 {result.OperationDescription} 数据校验失败: 期望 {result.ExpectedSize} 字节，得到 {result.Data.Length}。"));
                    hadError = true;
                    break;
                }
                finalResultBytes.AddRange(result.Data);
            }

            return hadError ? null : finalResultBytes.ToArray();
        }
        catch (Exception ex)
        {
            OnErrorHandler(new Exception($"等待异步并发读取任务完成时发生聚合错误: {ex.Message}。操作: {baseOperationDesc}", ex));
            return null;
        }
    }

    /// <summary>
    /// Carries one chunk's outcome from its task back to the merge loop. Index restores address
    /// order, and ExpectedSize lets the merge check each chunk's length.
    /// </summary>
    private class ChunkReadResult
    {
        public int Index { get; set; }
        public byte[] Data { get; set; }
        public int ExpectedSize { get; set; }
        public string OperationDescription { get; set; } = string.Empty;
        public Exception Error { get; set; }
    }
        
    /// <summary>
    /// 通过S7PlcNode读取一个节点
    /// </summary>
    public T ReadNode<T>(S7PlcNode node)
    {
        // Reads one node and converts it to T. DB nodes go through ReadValue with a normalized
        // offset, so their failures come back as type defaults. Other areas support only bool and
        // go through ReadSimpleNode.
        ArgumentNullException.ThrowIfNull(node);

        object rawValue;

        // The area comparison is exact and case-sensitive, so "db" takes the non-DB path.
        if (node.AreaType == "DB")
        {
            // 对于 DB 区域，使用现有的 ReadValue 方法
            var normalizedOffset = Utils.NormalizeOffset(node.Offset, node.Type);
            rawValue = ReadValue(node.Db, normalizedOffset, node.BitLength, node.Type);
        }
        else
        {
            // 对于非 DB 区域（I/Q/M/T/C），仅支持读取位
            if (typeof(T) != typeof(bool))
            {
                throw new InvalidOperationException(
                    $"非 DB 区域只支持读取 bool 类型，但请求的是 {typeof(T).Name}");
            }

            rawValue = ReadSimpleNode(node);
        }
        // 如果已经是目标类型，直接返回
        if (rawValue is T typedValue)
            return typedValue;

        // Conversion order: exact type match, then an enum built from the underlying number, then
        // Convert.ChangeType. A short 5 requested as int becomes 5, and a float requested as int
        // is rounded by Convert. Any failure, including a null raw value for a value-type T,
        // becomes InvalidCastException naming the node type and value.
        try
        {
            // 枚举、数值之间的转换
            if (typeof(T).IsEnum)
                return (T)Enum.ToObject(typeof(T), rawValue);

            // 处理：int → double、short → int 等隐式转换
            return (T)Convert.ChangeType(rawValue, typeof(T));
        }
        catch (Exception ex)
        {
            throw new InvalidCastException(
                $"无法将 S7 类型 '{node.Type}'（值：{rawValue}，实际类型：{rawValue?.GetType().Name}）转换为 {typeof(T).Name}",
                ex);
        }
    }


    /// <summary>
    /// 通过节点读取一个简单布尔节点 (I/Q/M/T/C)。
    /// </summary>
    /// <param name="node">只支持 bool 类型节点，且 Area ≠ DB</param>
    /// <exception cref="ArgumentException">如果是 DB 区域则抛出</exception>
    public bool ReadSimpleNode(S7PlcNode node)
    {
        if (node.AreaType == "DB")
            throw new ArgumentException("不支持DB区域");

        // The address is the area letter plus the normalized offset, with no DB prefix. A null
        // read result becomes false, and read exceptions propagate.
        var normalizedOffset = Utils.NormalizeOffset(node.Offset, false);
        // 调用底层 Plc 方法，不带 DB 参数（不以 DB 头开头）
        var value = _plc.Read(node.AreaType + normalizedOffset);
        return (bool)(value ?? false);
    }

    /// <summary>
    /// 通过地址读取一个简单布尔节点 (I/Q/M/T/C)。
    /// </summary>
    /// <param name="address">只支持 bool 类型节点，且 Area ≠ DB</param>
    public bool ReadSimpleNode(string address)
    {
        // The string goes straight to the library, so it must already be a full bit address; a
        // non-bool result makes the cast throw.
        var value = _plc.Read(address);
        return (bool)(value ?? false);
    }
    
    /// <summary>
    /// 通过结构体的形式读取一个PLC的数据块
    /// </summary>
    /// <param name="plcStruct"></param>
    /// <returns>读取到的数据集合</returns>
    public Dictionary<string,object> ReadStruct(S7PlcNodeStruct plcStruct)
    {
        // Reads a structure's nodes into a title→value dictionary. Nodes are walked in order, and
        // runs of contiguous same-type nodes are grouped greedily into one ReadBatchNode call;
        // lone nodes go through ReadValue. A failed batch maps all its titles to null, and a
        // repeated title keeps the last value stored.
        ArgumentNullException.ThrowIfNull(plcStruct);

        if (!IsConnected)
        {
            throw new InvalidOperationException("PLC未连接，无法执行结构体读取操作。");
        }
        var result = new Dictionary<string,object>();
        
        if (plcStruct.Nodes == null || plcStruct.Count == 0)
            return result;
        
        // 将节点转换为列表以便于后续处理
        var orderedNodes = plcStruct.Nodes.ToList();
        
        var index = 0;
        while (index < orderedNodes.Count)
        {
            var currentNode = orderedNodes[index];
            // Nodes that fail Validate get no entry at all, unlike unparsable offsets, which map
            // to null.
            if (currentNode == null || !currentNode.Validate())
            {
                index++;
                continue;
            }
            
            // 获取当前节点的字节和位偏移
            var normalOffset = Utils.NormalizeOffset(currentNode.Offset, currentNode.Type);
            if (!TryParseOffset(normalOffset, out var currentByteOffset, out var currentBitOffset))
            {
                result[currentNode.Title] = null;
                index++;
                continue;
            }
            
            // 查找可以批量读取的连续节点组
            var batchNodes = new List<S7PlcNode> { currentNode };
            var nextIndex = index + 1;
            
            var previousNode = currentNode;
            var prevByteOffset = currentByteOffset;
            var prevBitOffset = currentBitOffset;
            
            // Extends the run while each next node continues from the previous one, advancing the
            // previous offsets to the node just added. Bools at 0.6, 0.7 and 1.0 form one run of
            // three; a following node of another type stops it.
            while (nextIndex < orderedNodes.Count)
            {
                var nextNode = orderedNodes[nextIndex];
                if (nextNode == null || !nextNode.Validate() || !IsNodeContiguous(previousNode, nextNode, prevByteOffset, prevBitOffset))
                    break;
                    
                batchNodes.Add(nextNode);
                
                var normalNextOffset = Utils.NormalizeOffset(nextNode.Offset, nextNode.Type);
                if (!TryParseOffset(normalNextOffset, out prevByteOffset, out prevBitOffset))
                {
                    break;
                }
                    
                previousNode = nextNode;
                nextIndex++;
            }
            
            // 如果找到的批量节点多于一个，则使用批量读取
            if (batchNodes.Count > 1)
            {
                // The batch takes the first node's DB, offset and type, and lists titles in order
                // for ReadBatchNode to map onto consecutive elements. For the bools at 0.6, 0.7
                // and 1.0, that reads (6 + 3 + 7) / 8 = 2 bytes.
                var batchNode = new S7PlcNode
                {
                    Db = currentNode.Db,
                    Offset = currentNode.Offset,
                    Type = currentNode.Type,
                    Items = batchNodes.Select(n => n.Title).ToList()
                };

                try
                {
                    var batchResults = ReadBatchNode(batchNode);
                    foreach (var kv in batchResults)
                    {
                        result[kv.Key] = kv.Value;
                    }
                }
                catch (Exception batchEx)
                {
                    // 如果批量读取失败，为所有批量节点设置为null
                    foreach (var node in batchNodes)
                    {
                        result[node.Title] = null;
                    }
                }
                
                // Skips past every node consumed by the run, so none is read twice.
                index += batchNodes.Count;
            }
            else
            {
                // 单个节点读取
                try
                {
                    var singleOffset = Utils.NormalizeOffset(currentNode.Offset, currentNode.Type);
                    // A failed lone read usually yields a type default from ReadValue rather than
                    // reaching this catch.
                    var value = ReadValue(currentNode.Db, singleOffset, currentNode.BitLength, currentNode.Type);
                    result[currentNode.Title] = value;
                }
                catch (Exception ex)
                {
                    result[currentNode.Title] = null;
                }
                
                index++;
            }
        }
        
        return result;
    }

    /// <summary>
    /// 批量读取节点。有数据块的只能读取同一个DB的数据块
    /// 如果出现Double会报错
    /// </summary>
    /// <param name="batchNode"></param>
    /// <returns>读取到的值</returns>
    /// <exception cref="ArgumentNullException">批量节点为空</exception>
    /// <exception cref="InvalidOperationException">PLC未连接 或 节点项目列表 (<c>Items</c>) 为空或无效。</exception>
    /// <exception cref="ArgumentException">起始地址格式无效，或提供的TIA类型不受支持，或提供的类型无法确定有效长度。</exception>
    /// <exception cref="Exception">PLC通信错误，或读取到的原始字节不足以满足请求。</exception>
    public Dictionary<string, object> ReadBatchNode(S7PlcNode batchNode)
    {
        // Reads Items.Count consecutive elements of one type from a DB with a single ReadBytes
        // call and decodes each into a title→value dictionary. Bools are unpacked bit by bit from
        // the start bit. Other types are taken at a fixed stride, equal to the type's length, from
        // the start byte.
        ArgumentNullException.ThrowIfNull(batchNode, nameof(batchNode));

        if (!IsConnected)
        {
            throw new InvalidOperationException("PLC未连接，无法执行批量读取操作。");
        }
        if (batchNode.Items == null || !batchNode.Items.Any())
        {
            throw new InvalidOperationException("批量读取操作失败：节点项目列表 (Items) 为空。");
        }
        
        var normalizedOffset = Utils.NormalizeOffset(batchNode.Offset, batchNode.Type);
        // Uses Utils.TryParseOffset, not this class's private TryParseOffset.
        if (!Utils.TryParseOffset(normalizedOffset, out var startByteAddress, out var startBitOffset))
        {
            throw new ArgumentException($"批量读取操作失败：无效的起始地址格式 '{batchNode.Offset}'。", nameof(batchNode.Offset));
        }
        
        Type elementType = TypeHelper.ConvertTiaTypeToCSharpType(batchNode.Type);
        if (elementType == null)
        {
            throw new ArgumentException($"批量读取操作失败：不支持的TIA类型 '{batchNode.Type}'。", nameof(batchNode.Type));
        }

        var resultDictionary = new Dictionary<string, object>();

        var totalItems = batchNode.Items.Count;
        int numberOfBytesToRead;
        var elementByteStride = 0; 

        if (elementType == typeof(bool))
        {
            // Bools are packed eight to a byte from the start bit, so the byte count is rounded up.
            // For example, 10 items from bit 3 need (3 + 10 + 7) / 8 = 2 bytes.
            numberOfBytesToRead = (startBitOffset + totalItems + 7) / 8;
        }
        else
        {
            elementByteStride = TypeHelper.GetTypeLength(batchNode.Type);
            if (elementByteStride <= 0)
            {
                throw new ArgumentException($"批量读取操作失败：无法确定类型 '{batchNode.Type}' 的大小。", nameof(batchNode.Type));
            }
            // The buffer is sized as count times length: 5 items of a 4-byte type read 20 bytes.
            numberOfBytesToRead = totalItems * elementByteStride;
        }
        
        if (numberOfBytesToRead <= 0 && totalItems > 0)
        {
                throw new ArgumentException($"批量读取警告：类型 '{batchNode.Type}' 计算的读取字节数为0，但有 {totalItems} 个项目。", nameof(batchNode.Type));
        }
        if (numberOfBytesToRead == 0 && totalItems == 0) return resultDictionary;


        try
        {
            // S7.Net.Plc.ReadBytes(DataType, DbNumber, Offset, Count)
            // DataType 必须是 .DataBlock 以读取DB块数据
            byte[] rawBytes = _plc.ReadBytes(DataType.DataBlock, batchNode.Db, startByteAddress, numberOfBytesToRead);

            // A null or short buffer counts as failure. The exception thrown here reaches the
            // generic catch below, where it is reported and rethrown wrapped.
            if (rawBytes == null || rawBytes.Length < numberOfBytesToRead)
            {
                throw new Exception($"批量读取操作失败：从PLC读取数据不足。期望 {numberOfBytesToRead} 字节，实际得到 {(rawBytes?.Length ?? 0)} 字节。DB: {batchNode.Db}, Offset: {startByteAddress}");
            }

            // 2. 处理收到的原始字节数据
            for (var i = 0; i < totalItems; i++)
            {
                var itemTitle = batchNode.Items[i];
                object val = null;
                var byteIndexForCurrentItem = 0;

                if (elementType != typeof(bool))
                {
                    // Element i starts at i × stride in the buffer: with a stride of 2, item 3
                    // starts at index 6.
                    byteIndexForCurrentItem = i * elementByteStride;
                }

                try
                {
                    if (elementType == typeof(bool))
                    {
                        // Item i sits in byte (startBitOffset + i) / 8, bit (startBitOffset + i) % 8,
                        // counted from the start byte. For example, item 10 from bit 0 is byte 1, bit 2.
                        var currentByteInBulkRead = (startBitOffset + i) / 8;
                        var bitInCurrentByte = (startBitOffset + i) % 8;
                        
                        if (currentByteInBulkRead < rawBytes.Length)
                        {
                            // bitInCurrentByte 的值只能是0到7，直接对应第0位到第7位
                            val = Utils.GetBit(rawBytes, currentByteInBulkRead, bitInCurrentByte);
                        }
                        else
                        {
                            throw new IndexOutOfRangeException($"尝试读取bool值 '{itemTitle}' 时，计算的字节索引 {currentByteInBulkRead} 超出读取的字节数组范围 (长度 {rawBytes.Length})。");
                        }
                    }
                    else if (elementType == typeof(byte)) val = rawBytes[byteIndexForCurrentItem];
                    else if (elementType == typeof(sbyte)) val = (sbyte)rawBytes[byteIndexForCurrentItem];
                    else if (elementType == typeof(short)) val = Utils.GetShort(rawBytes, byteIndexForCurrentItem);
                    else if (elementType == typeof(ushort)) val = Utils.GetUShort(rawBytes, byteIndexForCurrentItem);
                    else if (elementType == typeof(int)) val = Utils.GetInt(rawBytes, byteIndexForCurrentItem);
                    else if (elementType == typeof(uint)) val = Utils.GetUInt(rawBytes, byteIndexForCurrentItem);
                    else if (elementType == typeof(float)) val = Utils.GetFloat(rawBytes, byteIndexForCurrentItem);
                    else if (elementType == typeof(double)) val = Utils.GetDouble(rawBytes, byteIndexForCurrentItem);

                    else
                        throw new ArgumentException($"批量读取解析：节点 '{itemTitle}' 的类型 '{batchNode.Type}' (C#: {elementType.Name}) 的解析逻辑未在此处实现。");

                    // Add throws on a repeated title, which aborts the whole batch through the
                    // catches below.
                    resultDictionary.Add(itemTitle, val);
                }
                catch (Exception itemEx)
                {
                    throw new Exception($"批量读取解析时发生错误：节点 '{itemTitle}' (类型 {batchNode.Type})。详细信息: {itemEx.Message}", itemEx);
                }
            }
        }
        catch (PlcException plcEx)
        {
            // Library communication errors are reported and rethrown with their error code. The
            // next catch handles everything else, including the per-item failures wrapped above,
            // so failures inside this try reach callers wrapped in a plain Exception.
            OnErrorHandler(plcEx);
            throw new
                Exception($"批量读取操作与PLC通信失败：DB={batchNode.Db}, Offset={startByteAddress}, Type={batchNode.Type}。错误代码: {plcEx.ErrorCode}",
                    plcEx);
        }
        catch (Exception ex)
        {
            OnErrorHandler(ex);
            throw new Exception($"批量读取操作发生未知错误：DB={batchNode.Db}, Offset={startByteAddress}, Type={batchNode.Type}。错误: {ex.Message}", ex);
        }

        return resultDictionary;
    }

    private List<S7PlcNode> PrepareNodesForReading(
        IEnumerable<S7PlcNode> nodes, 
        out Dictionary<string, string> errorMessages)
    {
        // Validates input nodes and returns copies whose StartAddress and EndAddress span the
        // bytes each one occupies, inclusively; the addresses are set on the object Clone returns.
        // Rejected nodes are reported through OnErrorHandler and listed in errorMessages by title.
        var preparedNodes = new List<S7PlcNode>();
        errorMessages = new Dictionary<string, string>();

        if (nodes == null)
        {
            OnErrorHandler(new ArgumentNullException(nameof(nodes), "输入的节点列表为null。"));
            return preparedNodes;
        }

        foreach (var originalNode in nodes)
        {
            if (originalNode == null || string.IsNullOrWhiteSpace(originalNode.Title))
            {
                // A node without a usable title gets a placeholder key built from the counts of
                // nodes already prepared or rejected.
                var nodeIdentifier = originalNode?.Title ?? $"NullNode_AtIndex_{preparedNodes.Count + errorMessages.Count}";
                var errorMsg = "输入的节点列表包含null节点或Title为空的节点。";
                errorMessages[nodeIdentifier] = errorMsg;
                OnErrorHandler(new ArgumentException(errorMsg, nameof(nodes)));
                continue;
            }

            var node = (S7PlcNode)originalNode.Clone();
            var normalizedOffset = Utils.NormalizeOffset(node.Offset, node.Type);
            // Only the byte part of the offset is kept here, so a bool occupies just its byte.
            if (!Utils.TryParseOffset(normalizedOffset, out int calculatedStartAddress, out int _))
            {
                errorMessages[node.Title] = $"节点 '{node.Title}' (偏移量 '{node.Offset}') 的地址解析失败。";
                OnErrorHandler(new ArgumentException(errorMessages[node.Title]));
                continue;
            }

            var typeName = node.Type;
            Type csharpType = TypeHelper.ConvertTiaTypeToCSharpType(typeName);

            int byteLength;
            if (typeName.Equals("char[]", StringComparison.OrdinalIgnoreCase) ||
                typeName.Equals("CharArray", StringComparison.OrdinalIgnoreCase))
            {
                if (node.BitLength <= 0)
                {
                    errorMessages[node.Title] = $"节点 '{node.Title}' (类型 '{typeName}') 的 BitLength ({node.BitLength}) 无效，必须为正数。";
                    OnErrorHandler(new ArgumentException(errorMessages[node.Title]));
                    continue;
                }
                // Char arrays use BitLength as their byte count, so 16 means 16 bytes.
                byteLength = node.BitLength;
            }
            else if (csharpType == typeof(string))
            {
                // S7 strings add two header bytes to their capacity: BitLength 20 gives 22 bytes,
                // while 0 or any value above 254 falls back to 254 and gives 256.
                byteLength = (node.BitLength > 0 && node.BitLength <= 254 ? node.BitLength : 254) + 2;
            }
            else if (csharpType == typeof(bool))
            {
                byteLength = 1;
            }
            else
            {
                byteLength = TypeHelper.GetTypeLength(typeName);
            }

            // A type TypeHelper cannot map is rejected here, after the length step.
            if (csharpType == null || byteLength <= 0)
            {
                errorMessages[node.Title] = $"节点 '{node.Title}' (类型 '{typeName}') 的C#类型未知或计算的长度无效 ({byteLength} 字节)。";
                OnErrorHandler(new ArgumentException(errorMessages[node.Title]));
                continue;
            }
            
            node.StartAddress = calculatedStartAddress;
            // The end is inclusive: start 10 with 4 bytes gives EndAddress 13.
            node.EndAddress = calculatedStartAddress + byteLength - 1;

            preparedNodes.Add(node);
        }
        return preparedNodes;
    }

    /// <summary>
    /// 批量读取一个节点列表，值类型为<see cref="object"/>，如果其中有节点出现错误，其值为NULL
    /// </summary>
    /// <param name="nodesToRead"></param>
    /// <returns></returns>
    public Dictionary<string, object> ReadNodes(List<S7PlcNode> nodesToRead)
    {
        // Reads many nodes with one byte-range read per DB. Nodes are prepared and grouped by DB,
        // and the span from the lowest start to the highest end is read through ReadRawBytes. Each
        // node is then decoded from its slice of that buffer. Failures leave null for the affected
        // titles; a disconnected PLC makes ReadRawBytes throw out of this method.
        var results = new Dictionary<string, object>();
        var preparedNodes = PrepareNodesForReading(nodesToRead, out var errorMessages);

        foreach (var kvp in errorMessages)
        {
            results[kvp.Key] = null;
        }

        if (!preparedNodes.Any())
        {
            return results;
        }

        // 2. 分组:按DB块分组
        var groupedByDb = preparedNodes.GroupBy(n => n.Db);

        foreach (var dbGroup in groupedByDb)
        {
            var currentDb = dbGroup.Key;
            var nodesInCurrentDb = dbGroup.ToList();

            if (!nodesInCurrentDb.Any()) continue;

            // 3. 确定当前DB组的总读取范围
            var minReadAddress = nodesInCurrentDb.Min(n => n.StartAddress);
            var maxEndReadAddress = nodesInCurrentDb.Max(n => n.EndAddress);
            
            var rawSinglePoint = new S7PlcNode
            {
                Db = currentDb,
                StartAddress = minReadAddress,
                EndAddress = maxEndReadAddress,
                Title = $"OptimizedRead_DB{currentDb}_From{minReadAddress}_To{maxEndReadAddress}"
            };

            byte[] rawBytes = ReadRawBytes(rawSinglePoint);

            // A failed group read marks only titles not yet present, so a value decoded for the
            // same title in an earlier group is kept.
            if (rawBytes == null)
            {
                foreach (var node in nodesInCurrentDb)
                {
                    if (!results.ContainsKey(node.Title)) results[node.Title] = null;
                }
                continue;
            }
            
            foreach (var node in nodesInCurrentDb)
            {
                // Skips titles already recorded as null, such as one that failed preparation, so
                // they stay null. A title that already holds a value from another group is decoded
                // again and overwritten.
                if (!results.ContainsKey(node.Title) || results[node.Title] != null)
                {
                    try
                    {
                        // The node's index inside the group buffer: start 100 with a group minimum
                        // of 0 gives index 100.
                        var relativeOffset = node.StartAddress - minReadAddress;
                        var value = ParseNodeValueFromBytes(rawBytes, relativeOffset, node, minReadAddress);
                        results[node.Title] = value;
                    }
                    catch (Exception ex)
                    {
                        results[node.Title] = null;
                        OnErrorHandler(new Exception($"解析节点 '{node.Title}' (DB{node.Db}, Offset {node.Offset}) 的值时发生错误: {ex.Message}", ex));
                    }
                }
            }
        }
        return results;
    }
    
    /// <summary>
    /// (异步方式 Task)批量异步读取一个节点列表。如果其中有节点出现错误，其值为NULL。
    /// </summary>
    public async Task<Dictionary<string, object>> ReadNodesAsync(List<S7PlcNode> nodesToRead)
    {
        // Same flow as ReadNodes, but each group's span is read with ReadRawBytesAsync, so the
        // chunks of one group are read concurrently; groups are still read one after another.
        var results = new Dictionary<string, object>();
        var preparedNodes = PrepareNodesForReading(nodesToRead, out var errorMessages);

        foreach (var kvp in errorMessages)
        {
            results[kvp.Key] = null;
        }

        if (!preparedNodes.Any())
        {
            return results;
        }

        var groupedByDb = preparedNodes.GroupBy(n => n.Db);

        foreach (var dbGroup in groupedByDb)
        {
            var currentDb = dbGroup.Key;
            var nodesInCurrentDb = dbGroup.ToList();

            if (!nodesInCurrentDb.Any()) continue;

            var minReadAddress = nodesInCurrentDb.Min(n => n.StartAddress);
            var maxEndReadAddress = nodesInCurrentDb.Max(n => n.EndAddress);
            
            var rawSinglePoint = new S7PlcNode
            {
                Db = currentDb,
                StartAddress = minReadAddress,
                EndAddress = maxEndReadAddress,
                Title = $"OptimizedReadAsync_DB{currentDb}_From{minReadAddress}_To{maxEndReadAddress}"
            };

            byte[] rawBytes = await ReadRawBytesAsync(rawSinglePoint);

            if (rawBytes == null)
            {
                foreach (var node in nodesInCurrentDb)
                {
                    if (!results.ContainsKey(node.Title)) results[node.Title] = null;
                }
                continue;
            }
            
            foreach (var node in nodesInCurrentDb)
            {
                if (!results.ContainsKey(node.Title) || results[node.Title] != null)
                {
                    try
                    {
                        var relativeOffset = node.StartAddress - minReadAddress;
                        var value = ParseNodeValueFromBytes(rawBytes, relativeOffset, node, minReadAddress);
                        results[node.Title] = value;
                    }
                    catch (Exception ex)
                    {
                        results[node.Title] = null;
                        OnErrorHandler(new Exception($"异步解析节点 '{node.Title}' (DB{node.Db}, Offset {node.Offset}) 的值时发生错误: {ex.Message}", ex));
                    }
                }
            }
        }
        return results;
    }

    /// <summary>
    /// 辅助方法：从特定读取的字节块中根据节点信息解析出具体的值
    /// </summary>
    /// <param name="rawBytes">包含数据的原始字节数组</param>
    /// <param name="relativeByteOffset">当前节点在rawBytes中的起始字节偏移</param>
    /// <param name="node">节点信息</param>
    /// <param name="minReadAddress">此rawBytes块的起始绝对地址 (用于计算BitLength)</param>
    /// <returns>解析后的值</returns>
    private object ParseNodeValueFromBytes(byte[] rawBytes, int relativeByteOffset, S7PlcNode node, int minReadAddress)
    {
        // Decodes one node from a group buffer. Char arrays keep any NUL padding, unlike
        // ReadCharArrayAsString. Bools take their bit by parsing the node's offset again, and
        // strings go to Utils.ParseS7String. Types left unmapped throw NotSupportedException.
        Type csharpType = TypeHelper.ConvertTiaTypeToCSharpType(node.Type);
        object value = null; // 默认值
        
        var relativeEndBoundary = node.EndAddress - minReadAddress;
        // The node's whole prepared span must fit in the buffer: with a minimum of 0, a span of
        // 100–101 and a 102-byte buffer, the relative end 101 is inside.
        if (relativeByteOffset < 0 || relativeEndBoundary >= rawBytes.Length)
        {
            throw new IndexOutOfRangeException($"节点 '{node.Title}' 的计算相对偏移量超出了读取的字节块范围。");
        }

        var typeName = node.Type;
        if (typeName.Equals("char[]", StringComparison.OrdinalIgnoreCase) ||
            typeName.Equals("CharArray", StringComparison.OrdinalIgnoreCase))
        {
            var length = node.BitLength;
            if (length <= 0)
            {
                throw new ArgumentException($"节点 '{node.Title}' (类型 '{typeName}') 的 BitLength ({length}) 无效。");
            }
            if (relativeByteOffset + length > rawBytes.Length)
            {
                throw new IndexOutOfRangeException($"节点 '{node.Title}' 请求的长度超出字节块边界。");
            }
            value = Encoding.ASCII.GetString(rawBytes, relativeByteOffset, length);
        }
        else if (csharpType == typeof(bool))
        {
            // The byte index comes from the prepared StartAddress and the bit from the node's own
            // offset, so "4.5" in a buffer starting at 0 reads bit 5 of index 4.
            if (Utils.TryParseOffset(Utils.NormalizeOffset(node.Offset, node.Type), out _, out int bitOffset))
            {
                value = Utils.GetBit(rawBytes, relativeByteOffset, bitOffset);
            }
            else
            {
                throw new ArgumentException($"无法为bool节点 '{node.Title}' 解析位偏移量: {node.Offset}");
            }
        }
        else if (csharpType == typeof(string))
        {
            value = Utils.ParseS7String(rawBytes, relativeByteOffset);
        }
        
        else if (csharpType == typeof(byte))
        {
            value = rawBytes[relativeByteOffset];
        }
        else if (csharpType == typeof(sbyte))
        {
            value = (sbyte)rawBytes[relativeByteOffset];
        }
        else if (csharpType == typeof(short))
        {
            value = Utils.GetShort(rawBytes, relativeByteOffset);
        }
        else if (csharpType == typeof(ushort))
        {
            value = Utils.GetUShort(rawBytes, relativeByteOffset);
        }
        else if (csharpType == typeof(int))
        {
            value = Utils.GetInt(rawBytes, relativeByteOffset);
        }
        else if (csharpType == typeof(uint))
        {
            value = Utils.GetUInt(rawBytes, relativeByteOffset);
        }
        else if (csharpType == typeof(float))
        {
            value = Utils.GetFloat(rawBytes, relativeByteOffset);
        }
        else if (csharpType == typeof(double))
        {
            value = Utils.GetDouble(rawBytes, relativeByteOffset);
        }
        
        else
        {
            throw new NotSupportedException($"节点 '{node.Title}' 的类型 '{node.Type}' (C#: {csharpType?.Name}) 不被支持解析。");
        }
        return value;
    }

    /// <summary>
    /// 内部辅助方法：读取单个数据块分片并进行基本验证。
    /// </summary>
    /// <param name="db">DB块编号</param>
    /// <param name="startAddress">起始字节地址</param>
    /// <param name="size">要读取的字节数</param>
    /// <param name="operationDescription">用于错误消息的操作描述</param>
    /// <returns>读取的字节数组；如果失败则返回null，并会触发OnErrorHandler。</returns>
    private byte[] _ReadSingleChunkRawBytesInternal(int db, int startAddress, int size, string operationDescription)
    {
        // Throws nothing: every failure, including a result whose length differs from size, is
        // reported through OnErrorHandler and returned as null. Both raw-read methods treat that
        // null as fatal for the whole read.
        if (size <= 0) // 理论上不应发生，因为 totalLengthToRead 和 remainingLength 都大于0
        {
            OnErrorHandler(new ArgumentException($"请求读取的字节大小 ({size}) 无效。操作: {operationDescription}"));
            return null;
        }

        try
        {
            byte[] chunkBytes = _plc.ReadBytes(DataType.DataBlock, db, startAddress, size);
            if (chunkBytes == null || chunkBytes.Length != size)
            {
                var receivedLength = chunkBytes == null ? "null字节数组" : $"{chunkBytes.Length}";
                OnErrorHandler(new Exception($"读取数据块DB{db}从地址{startAddress}(大小{size})失败: {( chunkBytes == null ? "PLC返回null字节数组" : $"期望读取 {size} 字节，但实际得到 {receivedLength} 字节")}。操作: {operationDescription}"));
                return null;
            }
            return chunkBytes;
        }
        catch (PlcException plcEx)
        {
            OnErrorHandler(new Exception($"读取数据块DB{db}从地址{startAddress}(大小{size})时发生PLC通信错误，错误代码: {plcEx.ErrorCode}。操作: {operationDescription}。详细: {plcEx.Message}", plcEx));
            return null;
        }
        catch (Exception ex)
        {
            OnErrorHandler(new Exception($"读取数据块DB{db}从地址{startAddress}(大小{size})时发生未知错误。操作: {operationDescription}。详细: {ex.Message}", ex));
            return null;
        }
    }

    /// <summary>
    /// 常量：定义了 S7.Net 库单次原始字节读取操作（如 ReadBytes 或 WriteBytes）支持的普遍意义上的最大字节数量。
    /// <para>此操作被视为非优化操作。本项目中的读取或写入功能旨在必要时突破此固有限制。</para>
    /// </summary>
    private const int MAX_READ_CHUNK_SIZE = 200;
    
    #endregion

    #region Write Method

    /// <summary>
    /// 向S7 PLC写入布尔值
    /// </summary>
    /// <param name="dbNumber">数据块编号</param>
    /// <param name="offset">偏移量（字节.位）</param>
    /// <param name="value">写入值</param>
    /// <returns>写入成功返回true，失败返回false</returns>
    public bool WriteBool(int dbNumber, string offset, bool value)
    {
        if (!_plc.IsConnected)
            return false;

        // Returns false without writing when the library is not connected. The offset is split
        // before the try, so only the PLC write itself is turned into a false result.
        var (byteOffset, bitOffset) = Utils.SplitOffset(offset);
        try
        {
            _plc.WriteBit(DataType.DataBlock, dbNumber, byteOffset, bitOffset, value);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 向S7 PLC写入浮点值
    /// </summary>
    /// <param name="dbNumber">数据块编号</param>
    /// <param name="offset">偏移量</param>
    /// <param name="value">写入值</param>
    public void WriteFloat(int dbNumber, string offset, float value)
    {
        if (!_plc.IsConnected)
            return;

        // A disconnected PLC makes this return silently, while write errors propagate. The float
        // goes out as its ConvertToUInt double word at the DBD address.
        _plc.Write(GenAddress<float>(dbNumber, offset), value.ConvertToUInt());
    }

    /// <summary>
    /// 向S7 PLC写入双精度浮点值
    /// </summary>
    /// <param name="dbNumber">数据块编号</param>
    /// <param name="offset">偏移量</param>
    /// <param name="value">写入值</param>
    public void WriteDouble(int dbNumber, string offset, double value)
    {
        if (!_plc.IsConnected)
            return;

        // BitConverter gives host byte order, so on little-endian machines the bytes are reversed
        // into the PLC's big-endian order. The eight bytes go to the byte part of the offset.
        var bytes = BitConverter.GetBytes(value);
        if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
        _plc.WriteBytes(DataType.DataBlock, dbNumber, int.Parse(offset.Split('.')[0]), bytes);
    }

    /// <summary>
    /// 向S7 PLC写入短整型值
    /// </summary>
    /// <param name="dbNumber">数据块编号</param>
    /// <param name="offset">偏移量</param>
    /// <param name="value">写入值</param>
    public void WriteShort(int dbNumber, string offset, short value)
    {
        if (!_plc.IsConnected)
            return;

        // The short passes through ConvertToUshort and is written as a DBW word.
        _plc.Write(GenAddress<short>(dbNumber, offset), value.ConvertToUshort());
    }

    /// <summary>
    /// 向S7 PLC写入双字整型值
    /// </summary>
    /// <param name="dbNumber">数据块编号</param>
    /// <param name="offset">偏移量</param>
    /// <param name="value">写入值</param>
    public void WriteDInt(int dbNumber, string offset, int value)
    {
        if (!_plc.IsConnected)
            return;

        _plc.Write(GenAddress<int>(dbNumber, offset), value.ConvertToUInt());
    }

    /// <summary>
    /// 向S7 PLC写入无符号短整型值
    /// </summary>
    /// <param name="dbNumber">数据块编号</param>
    /// <param name="offset">偏移量</param>
    /// <param name="value">写入值</param>
    public void WriteUInt(int dbNumber, string offset, ushort value)
    {
        if (!_plc.IsConnected)
            return;

        // The ushort needs no conversion and is written as it is.
        _plc.Write(GenAddress<ushort>(dbNumber, offset), value);
    }

    /// <summary>
    /// 向S7 PLC写入无符号双字整型值
    /// </summary>
    /// <param name="dbNumber">数据块编号</param>
    /// <param name="offset">偏移量</param>
    /// <param name="value">写入值</param>
    public void WriteUDInt(int dbNumber, string offset, uint value)
    {
        if (!_plc.IsConnected)
            return;

        _plc.Write(GenAddress<uint>(dbNumber, offset), value);
    }

    /// <summary>
    /// 向S7 PLC写入字符串值
    /// </summary>
    /// <param name="dbNumber">数据块编号</param>
    /// <param name="offset">偏移量</param>
    /// <param name="value">写入值</param>
    /// <param name="length">字符串最大长度，默认为254</param>
    /// <returns>写入成功返回true，失败返回false</returns>
    public bool WriteString(int dbNumber, int offset, string value, int length = 254)
    {
        if (!_plc.IsConnected)
            return false;

        try
        {
            // The byte layout comes from Utils.ConvertStringToByteArray with the given length. Any
            // failure returns false.
            var bytes = Utils.ConvertStringToByteArray(value, length);
            _plc.WriteBytes(DataType.DataBlock, dbNumber, offset, bytes);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 向S7 PLC写入字符串值
    /// </summary>
    /// <param name="dbNumber">数据块编号</param>
    /// <param name="offset">偏移量</param>
    /// <param name="value">写入值</param>
    /// <param name="length">字符串最大长度，默认为254</param>
    /// <returns>写入成功返回true，失败返回false</returns>
    public bool WriteString(int dbNumber, string offset, string value, int length = 254)
    {
        // Only a plain integer offset is accepted: "10" writes at byte 10, while "10.0" fails
        // TryParse and returns false without writing.
        return int.TryParse(offset, out var start) && WriteString(dbNumber, start, value, length);
    }

    /// <summary>
    /// 向S7 PLC写入日期时间值
    /// </summary>
    /// <param name="dbNumber">数据块编号</param>
    /// <param name="offset">偏移量</param>
    /// <param name="value">写入值</param>
    /// <returns>写入成功返回true，失败返回false</returns>
    public bool WriteDateTime(int dbNumber, string offset, DateTime value)
    {
        if (!_plc.IsConnected)
            return false;

        try
        {
            var dateAndTimeBytes = new byte[12];
            // The year is written high byte first, matching what ReadDateTime expects.
            dateAndTimeBytes[0] = (byte)(value.Year >> 8);
            dateAndTimeBytes[1] = (byte)value.Year;
            dateAndTimeBytes[2] = (byte)value.Month;
            dateAndTimeBytes[3] = (byte)value.Day;
            // The weekday byte counts Sunday as 1 to Saturday as 7, rather than .NET's 0..6.
            dateAndTimeBytes[4] = (byte)((int)value.DayOfWeek + 1);
            dateAndTimeBytes[5] = (byte)value.Hour;
            dateAndTimeBytes[6] = (byte)value.Minute;
            dateAndTimeBytes[7] = (byte)value.Second;
            // Milliseconds are stored as big-endian nanoseconds; for example, 250 ms becomes 250,000,000.
            var nanosecondBytes = BitConverter.GetBytes(value.Millisecond * 1000000);
            if (BitConverter.IsLittleEndian) Array.Reverse(nanosecondBytes);
            Buffer.BlockCopy(nanosecondBytes, 0, dateAndTimeBytes, 8, 4);
            // The 12 bytes go to the byte part of the offset; precision below a millisecond is
            // lost.
            _plc.WriteBytes(DataType.DataBlock, dbNumber, int.Parse(offset.Split('.')[0]), dateAndTimeBytes);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 将一个节点数据写入PLC数据块
    /// </summary>
    /// <param name="node">要写入的节点，包含目标地址和数据类型信息</param>
    /// <returns>写入成功返回true，失败返回false</returns>
    /// <exception cref="ArgumentNullException">当节点为空时抛出</exception>
    /// <exception cref="InvalidOperationException">当PLC未连接时抛出</exception>
    public bool WriteNode(S7PlcNode node)
    {
        // Writes node.Value with the typed writer chosen by the lower-cased type name. An unknown
        // type, a conversion error or a write error is reported through OnErrorHandler and returns
        // false. A null node, a disconnected PLC or a null value throw instead, because those
        // checks run before the try.
        ArgumentNullException.ThrowIfNull(node);

        if (!IsConnected)
        {
            throw new InvalidOperationException("PLC未连接，无法写入数据");
        }
        
        if (node.Value == null)
        {
            throw new InvalidOperationException($"节点 {node.Title} 的值为空，无法写入");
        }
        
        try
        {
            var normalizedOffset = Utils.NormalizeOffset(node.Offset, node.Type);
            
            // Mapping: "int" goes to the 16-bit writer, "dint" to 32-bit, "real" to float, and
            // "double" or "lreal" to eight bytes. The void writers return no result, so those arms
            // report true once the call returns.
            switch (node.Type.ToLowerInvariant())
            {
                case "real":
                    WriteFloat(node.Db, normalizedOffset, Convert.ToSingle(node.Value));
                    return true;
                    
                case "string":
                    // Strings use BitLength as their maximum length and need an offset that is a
                    // plain integer, as in the string-offset WriteString overload.
                    return WriteString(node.Db, normalizedOffset, node.Value.ToString(), node.BitLength);
                    
                case "bool":
                    return WriteBool(node.Db, normalizedOffset, Convert.ToBoolean(node.Value));
                    
                case "int":
                    WriteShort(node.Db, normalizedOffset, Convert.ToInt16(node.Value));
                    return true;
                    
                case "uint":
                    WriteUInt(node.Db, normalizedOffset, Convert.ToUInt16(node.Value));
                    return true;
                    
                case "dint":
                    WriteDInt(node.Db, normalizedOffset, Convert.ToInt32(node.Value));
                    return true;
                    
                case "udint":
                    WriteUDInt(node.Db, normalizedOffset, Convert.ToUInt32(node.Value));
                    return true;
                    
                case "double":
                case "lreal":
                    WriteDouble(node.Db, normalizedOffset, Convert.ToDouble(node.Value));
                    return true;
                    
                case "datetime":
                case "date":
                case "date_and_time":
                    return WriteDateTime(node.Db, normalizedOffset, Convert.ToDateTime(node.Value));
                    
                default:
                    throw new ArgumentException($"不支持的数据类型: {node.Type}");
            }
        }
        catch (Exception ex)
        {
            OnErrorHandler(ex);
            Console.WriteLine($"写入节点 {node.Title} 失败: {ex.Message}");
            return false;
        }
    }
    
    /// <summary>
    /// 将指定值写入PLC节点
    /// </summary>
    /// <param name="node">要写入的节点</param>
    /// <param name="value">要写入的值</param>
    /// <returns>写入成功返回true，失败返回false</returns>
    /// <exception cref="InvalidOperationException">当PLC未连接时抛出</exception>
    public bool WriteNode(S7PlcNode node, object value)
    {
        // Stores value on the node before writing, so the caller's node keeps it afterwards. A
        // null node returns false instead of throwing.
        if (node ==  null)
            return false;
        
        node.Value = value;
        return WriteNode(node);
    }
    
    /// <summary>
    /// 异步写入一个PlcNode
    /// </summary>
    /// <param name="node">写入的节点</param>
    /// <returns></returns>
    public async Task<bool> WriteNodeAsync(S7PlcNode node)
    {
        // Runs the synchronous write on a pool thread, so exceptions from WriteNode's pre-checks
        // surface when the task is awaited.
        return await Task.Run(() => WriteNode(node));
    }
    
    /// <summary>
    /// 异步写入一个节点并且赋值
    /// </summary>
    /// <param name="node">节点</param>
    /// <param name="value">即将写入的值</param>
    /// <returns></returns>
    public async Task<bool> WriteNodeAsync(S7PlcNode node, object value)
    {
        return await Task.Run(() => WriteNode(node, value));
    }
    
    
    /// <summary>
    /// 写入非DB区域的I\Q\M区域的Bool
    /// </summary>
    /// <param name="node">地址</param>
    /// <param name="value">写入值</param>
    public void WriteSimpleNode(S7PlcNode node, bool value)
    {
        // Unlike ReadSimpleNode, the offset is used as given, without normalization: area "Q" with
        // offset "0.1" gives "Q0.1".
        if (node.AreaType == "DB")
            throw new ArgumentException("此方法不支持DB区域，请使用WriteNode方法");
        
        _plc.Write(node.AreaType + node.Offset, value);
    }
    
    /// <summary>
    /// 向一个DataBlock写入原始字节（不超过单次操作的最大字节数）
    /// </summary>
    /// <returns>写入成功返回true，失败返回false</returns>
    /// <exception cref="ArgumentNullException">data为空</exception>
    /// <exception cref="InvalidOperationException">没连接</exception>
    public bool WriteRawBytes(int dbNumber, int startAddress, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);

        if (!IsConnected)
        {
            throw new InvalidOperationException("PLC未连接，无法写入原始字节。");
        }

        // Argument problems other than null data are reported through OnErrorHandler and return
        // false. The DB number must be at least 1, and the data must hold between 1 and
        // MAX_READ_CHUNK_SIZE bytes, with no splitting.
        if (dbNumber <= 0)
        {
            OnErrorHandler(new ArgumentOutOfRangeException(nameof(dbNumber), "DB块编号必须为正数。"));
            return false;
        }
        if (startAddress < 0)
        {
            OnErrorHandler(new ArgumentOutOfRangeException(nameof(startAddress), "起始地址不能为负数。"));
            return false;
        }
        if (data.Length == 0)
        {
            OnErrorHandler(new ArgumentException("要写入的数据不能为空数组。", nameof(data)));
            return false;
        }
        if (data.Length > MAX_READ_CHUNK_SIZE)
        {
            OnErrorHandler(new ArgumentOutOfRangeException(nameof(data), $"写入的字节长度 ({data.Length}) 超出单次操作允许的最大范围 ({MAX_READ_CHUNK_SIZE})。WriteRawBytes 不支持自动分片。"));
            return false;
        }
        
        try
        {
            _plc.WriteBytes(DataType.DataBlock, dbNumber, startAddress, data);
            return true;
        }
        catch (PlcException plcEx)
        {
            OnErrorHandler(new Exception($"向DB{dbNumber}地址{startAddress}写入{data.Length}字节时发生PLC通信错误，错误代码: {plcEx.ErrorCode}。详细: {plcEx.Message}", plcEx));
            return false;
        }
        catch (Exception ex)
        {
            OnErrorHandler(new Exception($"向DB{dbNumber}地址{startAddress}写入{data.Length}字节时发生未知错误。详细: {ex.Message}", ex));
            return false;
        }
        
    }

    private (byte[] PreparedBytes, int AbsoluteByteOffset, int BitOffset, Exception PreparationError) _PrepareNodeDataForWrite(
        S7PlcNode node, 
        object valueOverride)
    {
        // Turns one node and value into big-endian bytes plus byte and bit offsets, returning any
        // error inside the tuple instead of throwing. A non-null override wins over node.Value. A
        // null value is allowed only for strings, which then write an empty string.
        var valueToUse = valueOverride ?? node.Value;
        
        if (valueToUse == null && !node.Type.Equals("string", StringComparison.OrdinalIgnoreCase))
        {
            if (node.Type.Equals("bool", StringComparison.OrdinalIgnoreCase))
            {
                return (null, 0, 0, new ArgumentNullException(nameof(valueToUse), $"布尔节点 '{node.Title}' 的写入值不能为空。"));
            }
            return (null, 0, 0, new ArgumentNullException(nameof(valueToUse), $"节点 '{node.Title}' 的写入值为空。"));
        }

        var normalizedOffset = Utils.NormalizeOffset(node.Offset, node.Type);
        // Parses the normalized offset with Utils.TryParseOffset. Only bools keep the bit offset;
        // every other type gets 0.
        if (!Utils.TryParseOffset(normalizedOffset, out var absoluteByteOffset, out var bitOffset))
        {
            return (null, 0, 0, new ArgumentException($"节点 '{node.Title}' 的偏移量 '{node.Offset}' 无效。"));
        }

        try
        {
            switch (node.Type.ToLowerInvariant())
            {
                case "bool":
                    if (valueToUse == null) // 再次检查以防万一，虽然上面已经检查
                        return (null, absoluteByteOffset, bitOffset, new ArgumentNullException(nameof(valueToUse), $"布尔节点 '{node.Title}' 的写入值不能为空。"));
                    // A single byte of 0 or 1 is produced, but bool items are later written with
                    // WriteBit at BitOffset, so these bytes are not sent.
                    var boolBytes = new byte[] { Convert.ToByte(Convert.ToBoolean(valueToUse)) };
                    return (boolBytes, absoluteByteOffset, bitOffset, null);

                case "byte":
                    return (new byte[] { Convert.ToByte(valueToUse) }, absoluteByteOffset, 0, null);
                case "sint":
                    return (new byte[] { (byte)Convert.ToSByte(valueToUse) }, absoluteByteOffset, 0, null);
                case "int":
                    // Each numeric case converts with Convert, which throws on overflow (40000 to
                    // Int16), then reverses host order into big-endian: an int of 258 becomes
                    // 0x01, 0x02.
                    var s = BitConverter.GetBytes(Convert.ToInt16(valueToUse));
                    if (BitConverter.IsLittleEndian) Array.Reverse(s);
                    return (s, absoluteByteOffset, 0, null);
                case "uint":
                    var sbytes = BitConverter.GetBytes(Convert.ToUInt16(valueToUse));
                    if (BitConverter.IsLittleEndian) Array.Reverse(sbytes);
                    return (sbytes, absoluteByteOffset, 0, null);
                case "dint":
                    var dbytes = BitConverter.GetBytes(Convert.ToInt32(valueToUse));
                    if (BitConverter.IsLittleEndian) Array.Reverse(dbytes);
                    return (dbytes, absoluteByteOffset, 0, null);
                case "udint":
                    var udbytes = BitConverter.GetBytes(Convert.ToUInt32(valueToUse));
                    if (BitConverter.IsLittleEndian) Array.Reverse(udbytes);
                    return (udbytes, absoluteByteOffset, 0, null);
                case "real":
                    var fbytes = BitConverter.GetBytes(Convert.ToSingle(valueToUse));
                    if (BitConverter.IsLittleEndian) Array.Reverse(fbytes);
                    return (fbytes, absoluteByteOffset, 0, null);
                case "lreal":
                    var doublebytes = BitConverter.GetBytes(Convert.ToDouble(valueToUse));
                    if (BitConverter.IsLittleEndian) Array.Reverse(doublebytes);
                    return (doublebytes, absoluteByteOffset, 0, null);


                case "string":
                    // S7 String: MaxLen (1B) + ActualLen (1B) + Chars (MaxLen)
                    // BitLength 作为 S7 字符串的最大长度
                    string strVal = valueToUse?.ToString() ?? "";
                    // The capacity is BitLength when it lies between 1 and 254, otherwise 254.
                    var maxS7StringLength = (node.BitLength > 0 && node.BitLength <= 254) ? node.BitLength : 254;
                    var s7StringBytes = Utils.ConvertToS7StringByteArray(strVal, maxS7StringLength);
                    return (s7StringBytes, absoluteByteOffset, 0, null);

                case "char[]":
                case "chararray":
                    if (node.BitLength <= 0) return (null, 0, 0, new ArgumentException($"节点 '{node.Title}' (类型 {node.Type}) 的 BitLength 必须为正。"));
                    string charArrayVal = valueToUse?.ToString() ?? "";
                    var paddedCharArrayVal = charArrayVal;
                    // Char arrays are fixed at BitLength bytes: "AB" with BitLength 4 becomes 'A',
                    // 'B', NUL, NUL, and a longer value is cut to fit.
                    if (paddedCharArrayVal.Length > node.BitLength)
                        paddedCharArrayVal = paddedCharArrayVal.Substring(0, node.BitLength);
                    else if (paddedCharArrayVal.Length < node.BitLength)
                        paddedCharArrayVal = paddedCharArrayVal.PadRight(node.BitLength, '\0');
                    return (Encoding.ASCII.GetBytes(paddedCharArrayVal), absoluteByteOffset, 0, null);

                default:
                    // Types that WriteNode accepts but this switch does not list, such as "double"
                    // or the date types, fail preparation for batch writes.
                    return (null, 0, 0, new NotSupportedException($"节点 '{node.Title}' 的类型 '{node.Type}' 不支持直接转换为字节数组进行批量写入。"));
            }
        }
        catch (Exception ex)
        {
            // Conversion failures become InvalidCastException, with the original exception inside.
            return (null, 0, 0, new InvalidCastException($"转换节点 '{node.Title}' 的值 '{valueToUse}' (目标类型 '{node.Type}') 失败: {ex.Message}", ex));
        }
    }

    private async Task<int> _ProcessWriteRequestsInternalAsync(IEnumerable<KeyValuePair<S7PlcNode, object>> nodesToProcess, bool isAsync)
    {
        // Every pair is prepared first; failures raise OnErrorHandler and the node's write-failed
        // event and are left out. Valid writes are grouped by DB: bools are written one bit at a
        // time, then byte data is merged into contiguous runs, one WriteBytes per run. Returns the
        // count of nodes written. With isAsync false no await is reached, so the returned task is
        // already complete and the sync wrappers' GetResult does not block on it.
        if (nodesToProcess == null || !nodesToProcess.Any()) return 0; // 直接返回0，不触发OnErrorHandler，因为空列表不是错误
        if (!IsConnected) throw new InvalidOperationException("PLC未连接，无法执行写入操作。");

        var allOperations = new List<WriteOperationItem>();
        var preparationErrorsCount = 0;

        foreach (var kvp in nodesToProcess)
        {
            if (kvp.Key == null) continue; // 跳过null节点

            var prepResult = _PrepareNodeDataForWrite(kvp.Key, kvp.Value);
            // The value passed to events is the override or, when that is null, node.Value.
            var op = new WriteOperationItem(kvp.Key, kvp.Value ?? kvp.Key.Value,
                prepResult.PreparedBytes, prepResult.AbsoluteByteOffset, prepResult.BitOffset, prepResult.PreparationError);
            allOperations.Add(op);

            if (prepResult.PreparationError != null)
            {
                OnErrorHandler(prepResult.PreparationError); // 触发单个节点准备错误
                kvp.Key.RaiseWriteFailed(kvp.Value, prepResult.PreparationError);
                preparationErrorsCount++;
            }
        }

        var validOperations = allOperations.Where(item => item.PreparationError == null).ToList();
        if (!validOperations.Any())
        {
            return 0; // 没有有效的可执行操作
        }

        // A boxed counter lets the write lambdas, which may run on several pool threads, add to
        // one total with Interlocked.
        var successfullyWrittenCount = new StrongBox<int>(0); // 初始化成功计数
        var operationsByDb = validOperations.GroupBy(item => item.Node.Db);

        foreach (var dbGroup in operationsByDb)
        {
            int currentDb = dbGroup.Key;
            // Bit writes and byte writes of a DB are handled apart; in async mode every bit write
            // of the DB finishes before its byte blocks start.
            var boolOperationsInDb = dbGroup.Where(item => item.IsBool).ToList();
            // Sorting by address lets the loop below detect runs by comparing each item with the
            // last one only.
            var byteOperationsInDb = dbGroup.Where(item => !item.IsBool && item.PreparedBytes != null && item.PreparedBytes.Length > 0)
                                                    .OrderBy(item => item.AbsoluteByteOffset)
                                                    .ToList();
            var tasks = new List<Task>(); // 每次循环都创建新的任务列表

            // 1. 处理布尔值
            foreach (var boolItem in boolOperationsInDb)
            {
                var localBoolItem = boolItem;
                var boolAction = new Action(() => {
                    try
                    {
                        _plc.WriteBit(DataType.DataBlock, currentDb, localBoolItem.AbsoluteByteOffset, localBoolItem.BitOffset, Convert.ToBoolean(localBoolItem.ValueToAttempt));
                        localBoolItem.Node.RaiseWriteSucceeded(localBoolItem.ValueToAttempt);
                        Interlocked.Increment(ref successfullyWrittenCount.Value);
                    }
                    catch (Exception ex)
                    {
                        var wrappedEx = new Exception($"写入布尔节点 '{localBoolItem.Node.Title}' (DB{currentDb}, Offset {localBoolItem.Node.Offset}) 失败: {ex.Message}", ex);
                        OnErrorHandler(wrappedEx);
                        localBoolItem.Node.RaiseWriteFailed(localBoolItem.ValueToAttempt, wrappedEx);
                    }
                });
                if (isAsync) tasks.Add(Task.Run(boolAction));
                else boolAction();
            }
            if (isAsync && tasks.Any()) await Task.WhenAll(tasks);

            // 2. 处理字节/字/字等，必须真正连续的才合并
            var byteTasks = new List<Task>(); // 每次循环都创建新的任务列表
            var currentBlockOperations = new List<WriteOperationItem>();
            var currentBlockData = new MemoryStream();

            for (int i = 0; i < byteOperationsInDb.Count; i++)
            {
                var currentItem = byteOperationsInDb[i];
                if (currentItem.PreparedBytes == null || currentItem.PreparedBytes.Length == 0)
                    continue;

                if (!currentBlockOperations.Any())
                {
                    currentBlockOperations.Add(currentItem);
                    currentBlockData.Write(currentItem.PreparedBytes, 0, currentItem.PreparedBytes.Length);
                    continue;
                }

                var lastItem = currentBlockOperations.Last();
                // Contiguous means the item starts exactly where the last one ended. An int at 10
                // (2 bytes) and a dint at 12 (4 bytes) merge into one 6-byte write at 10, while a
                // real at 20 starts a new block. Overlapping or repeated offsets also start a new
                // block.
                bool isContiguous =
                    currentItem.AbsoluteByteOffset == lastItem.AbsoluteByteOffset + lastItem.DataLengthInBytes;

                if (!isContiguous)
                {
                    ProcessBlock(currentDb, currentBlockOperations, currentBlockData.ToArray(), isAsync, byteTasks, successfullyWrittenCount);
                    currentBlockOperations.Clear();
                    currentBlockData.SetLength(0);
                    currentBlockOperations.Add(currentItem);
                    currentBlockData.Write(currentItem.PreparedBytes, 0, currentItem.PreparedBytes.Length);
                    continue;
                }

                // The cap is checked before adding: a 198-byte run followed by a 4-byte item is
                // written as it stands, and the item starts the next block.
                if (currentBlockData.Length + currentItem.DataLengthInBytes > MAX_READ_CHUNK_SIZE)
                {
                    ProcessBlock(currentDb, currentBlockOperations, currentBlockData.ToArray(), isAsync, byteTasks, successfullyWrittenCount);
                    currentBlockOperations.Clear();
                    currentBlockData.SetLength(0);
                    currentBlockOperations.Add(currentItem);
                    currentBlockData.Write(currentItem.PreparedBytes, 0, currentItem.PreparedBytes.Length);
                }
                else
                {
                    currentBlockOperations.Add(currentItem);
                    currentBlockData.Write(currentItem.PreparedBytes, 0, currentItem.PreparedBytes.Length);
                }
            }

            // 处理最后一个块
            if (currentBlockOperations.Any())
            {
                ProcessBlock(currentDb, currentBlockOperations, currentBlockData.ToArray(), isAsync, byteTasks, successfullyWrittenCount);
            }
            currentBlockData.Dispose();

            if (isAsync && byteTasks.Any()) await Task.WhenAll(byteTasks);
        }
        return successfullyWrittenCount.Value;
    }

    /// <summary>
    /// Writes one merged run with a single WriteBytes at the first item's address and reports the
    /// outcome to every node in the run. All nodes succeed together, or all fail together with the
    /// same wrapped exception. In async mode the work is queued as a task that the caller awaits.
    /// </summary>
    private void ProcessBlock(int db, List<WriteOperationItem> blockOperations, byte[] dataToWrite, bool isAsync, List<Task> tasks, StrongBox<int> successCount)
    {
        if (!blockOperations.Any() || dataToWrite.Length == 0)
            return;

        int blockStartAddress = blockOperations.First().AbsoluteByteOffset;
        // Node and value lists are copied before the lambda because the caller clears
        // blockOperations right after this call, possibly before the queued task runs.
        var nodesInBlock = blockOperations.Select(op => op.Node).ToList();
        var valuesAttemptedInBlock = blockOperations.Select(op => op.ValueToAttempt).ToList();

        var action = new Action(() => {
            try
            {
                _plc.WriteBytes(DataType.DataBlock, db, blockStartAddress, dataToWrite);
                for (int i = 0; i < nodesInBlock.Count; i++)
                {
                    nodesInBlock[i].RaiseWriteSucceeded(valuesAttemptedInBlock[i]);
                }
                Interlocked.Add(ref successCount.Value, nodesInBlock.Count);
            }
            catch (Exception ex)
            {
                var wrappedEx = new Exception($"写入数据块 (DB{db}, 起始地址 {blockStartAddress}, 长度 {dataToWrite.Length}) 失败: {ex.Message}", ex);
                OnErrorHandler(wrappedEx);
                for (int i = 0; i < nodesInBlock.Count; i++)
                {
                    nodesInBlock[i].RaiseWriteFailed(valuesAttemptedInBlock[i], wrappedEx);
                }
            }
        });

        if (isAsync)
            tasks.Add(Task.Run(action));
        else
            action();
    }
    
    /// <summary>
    /// (同步方式) 向PLC写入一批S7节点的值。
    /// 节点的值应已经预设在 S7PlcNode 实例的 Value 属性中。
    /// 此方法会尝试通过合并相邻地址来优化写入操作。
    /// </summary>
    /// <param name="nodesToWrite">包含已赋值的S7PlcNode实例的列表。</param>
    /// <returns>成功写入的节点数量。处理过程中发生的错误会通过 OnErrorHandler 事件报告。</returns>
    public int WriteNodes(List<S7PlcNode> nodesToWrite)
    {
        // Pairs each node with its own Value. A null list becomes an empty one and returns 0, and
        // null nodes in the list are skipped.
        return _ProcessWriteRequestsInternalAsync(nodesToWrite?.Select(n => new KeyValuePair<S7PlcNode, object>(n, n?.Value)).ToList() ?? new List<KeyValuePair<S7PlcNode, object>>(), isAsync: false).GetAwaiter().GetResult();
    }

    /// <summary>
    /// (同步方式) 向PLC写入一批S7节点，使用提供的值字典覆盖节点中已设置的值。
    /// 此方法会尝试通过合并相邻地址来优化写入操作。
    /// </summary>
    /// <param name="nodesAndValuesToWrite">键是S7PlcNode实例，值是要写入该节点的具体数值。</param>
    /// <returns>成功写入的节点数量。处理过程中发生的错误会通过 OnErrorHandler 事件报告。</returns>
    public int WriteNodes(Dictionary<S7PlcNode, object> nodesAndValuesToWrite)
    {
        // 同样，让内部方法处理 nodesAndValuesToWrite 为 null 的情况 (如果它是null，内部方法会检测到并返回0)
        return _ProcessWriteRequestsInternalAsync(nodesAndValuesToWrite, isAsync: false).GetAwaiter().GetResult();
    }

    /// <summary>
    /// (异步方式Task) 向PLC写入一批S7节点的值。
    /// 节点的值应已经预设在 S7PlcNode 实例的 Value 属性中。
    /// 此方法会尝试通过合并相邻地址来优化写入操作。
    /// PLC操作异步执行，节点值本身的更改仍是同步的。
    /// </summary>
    /// <param name="nodesToWrite">包含已赋值的S7PlcNode实例的列表。</param>
    /// <returns>任务完成时，包含成功写入的节点数量。处理过程中发生的错误会通过 OnErrorHandler 事件报告。</returns>
    public async Task<int> WriteNodesAsync(List<S7PlcNode> nodesToWrite)
    {
        // Same pairing as the synchronous list overload; bit writes and blocks run on pool
        // threads.
        return await _ProcessWriteRequestsInternalAsync(nodesToWrite?.Select(n => new KeyValuePair<S7PlcNode, object>(n, n?.Value)).ToList() ?? new List<KeyValuePair<S7PlcNode, object>>(), isAsync: true);
    }

    /// <summary>
    /// (异步方式Task) 向PLC写入一批S7节点，使用提供的值字典覆盖节点中已设置的值。
    /// 此方法会尝试通过合并相邻地址来优化写入操作。
    /// PLC操作异步执行，节点值本身的更改仍是同步的。
    /// </summary>
    /// <param name="nodesAndValuesToWrite">键是S7PlcNode实例，值是要写入该节点的具体数值。</param>
    /// <returns>任务完成时，包含成功写入的节点数量。处理过程中发生的错误会通过 OnErrorHandler 事件报告。</returns>
    public async Task<int> WriteNodesAsync(Dictionary<S7PlcNode, object> nodesAndValuesToWrite)
    {
        return await _ProcessWriteRequestsInternalAsync(nodesAndValuesToWrite, isAsync: true);
    }

    /// <summary>
    /// (同步方式) 向PLC写入一批S7节点的值。
    /// 这是一个便捷重载，接受 IEnumerable&lt;S7PlcNode&gt;。
    /// 内部会将其转换为 List&lt;S7PlcNode&gt;。
    /// 节点的值应已经预设在 S7PlcNode 实例的 Value 属性中。
    /// 处理过程中发生的错误会通过 OnErrorHandler 事件报告。
    /// </summary>
    /// <param name="nodes">包含已赋值的S7PlcNode实例的可枚举集合。</param>
    /// <returns>成功写入的节点数量。</returns>
    public int WriteNodes(IEnumerable<S7PlcNode> nodes)
    {
        if (nodes == null)
        {
            return 0; 
        }
        // ToList makes overload resolution pick the List overload instead of calling this method
        // again.
        return WriteNodes(nodes.ToList());
    }

    /// <summary>
    /// (异步方式 Task) 向PLC写入一批S7节点的值。
    /// 这是一个便捷重载，接受 IEnumerable&lt;S7PlcNode&gt;。
    /// 内部会将其转换为 List&lt;S7PlcNode&gt;。
    /// 节点的值应已经预设在 S7PlcNode 实例的 Value 属性中。
    /// 处理过程中发生的错误会通过 OnErrorHandler 事件报告。
    /// </summary>
    /// <param name="nodes">包含已赋值的S7PlcNode实例的可枚举集合。</param>
    /// <returns>任务完成时，包含成功写入的节点数量。</returns>
    public async Task<int> WriteNodesAsync(IEnumerable<S7PlcNode> nodes)
    {
        if (nodes == null)
        {
            return 0;
        }
        return await WriteNodesAsync(nodes.ToList());
    }

    #endregion
    
    /// <summary>
    /// Holds one prepared write. DataLengthInBytes is 0 when preparation produced no bytes, and
    /// IsBool decides, by type name and ignoring case, whether the item goes through WriteBit.
    /// </summary>
    private class WriteOperationItem
    {
        public WriteOperationItem(S7PlcNode node, object valueToAttempt, byte[] preparedBytes, int absoluteByteOffset,
            int bitOffset, Exception prepError)
        {
            Node = node;
            ValueToAttempt = valueToAttempt;
            PreparedBytes = preparedBytes;
            AbsoluteByteOffset = absoluteByteOffset;
            BitOffset = bitOffset;
            PreparationError = prepError;
            DataLengthInBytes = preparedBytes?.Length ?? 0;
        }

        public S7PlcNode Node { get; }
        public object ValueToAttempt { get; }
        public byte[] PreparedBytes { get; }
        public int AbsoluteByteOffset { get; }
        public int BitOffset { get; }
        public int DataLengthInBytes { get; }
        public Exception PreparationError { get; }
        public bool IsBool => Node.Type.Equals("bool", StringComparison.OrdinalIgnoreCase);
    }
}
