using CyreLor.Core.Api;
using CyreLor.Core.Apps;
using CyreLor.Core.Config;
using CyreLor.Core.Engine;
using CyreLor.Core.Servers;

namespace CyreLor.Core;

/// <summary>Lớp log dùng chung (đẩy đến callback của giao diện hoặc tầng dịch vụ).</summary>
public enum LogLevel { Debug, Info, Warn, Error }
