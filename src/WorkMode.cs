namespace PcTimer;

/// <summary>作業中のアプリがある時に、予約をどうするか。</summary>
public enum WorkMode
{
    Hibernate,
    Wait,
    Skip,
    Force,
}
