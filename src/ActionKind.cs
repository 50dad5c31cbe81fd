namespace PcTimer;

/// <summary>予約や今すぐの操作で、何をするか。</summary>
public enum ActionKind
{
    Off,
    Restart,
    On,
}
