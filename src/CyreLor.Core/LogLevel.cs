namespace CyreLor.Core;

/// <summary>Lớp log dùng chung (đẩy đến callback của giao diện hoặc tầng dịch vụ).</summary>
public enum LogLevel { Debug, Info, Warn, Error }
