namespace CanLink.Core;

/// <summary>
/// CAN 总线波特率。
/// </summary>
public enum CanBaudRate
{
    /// <summary>10 kbit/s。</summary>
    R10k,

    /// <summary>20 kbit/s。</summary>
    R20k,

    /// <summary>50 kbit/s。</summary>
    R50k,

    /// <summary>100 kbit/s。</summary>
    R100k,

    /// <summary>125 kbit/s。</summary>
    R125k,

    /// <summary>250 kbit/s。</summary>
    R250k,

    /// <summary>500 kbit/s。</summary>
    R500k,

    /// <summary>800 kbit/s。</summary>
    R800k,

    /// <summary>1 Mbit/s。</summary>
    R1M,
}
