namespace SolleRa.S7;

/// <summary>
/// 写成功事件处理程序
/// </summary>
public delegate void WriteSuccessHandler(S7PlcNode node, object? writtenValue);

/// <summary>
/// 写失败事件处理程序
/// </summary>
public delegate void WriteFailedHandler(S7PlcNode node, object? attemptedValue, Exception exception);
