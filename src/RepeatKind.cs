namespace PcTimer;

/// <summary>予約をくり返す単位。</summary>
public enum RepeatKind
{
    Once,
    Daily,
    Weekly,
    Monthly,
}
