using System.Text.Json.Serialization;

namespace PcTimer;

/// <summary>同じネットワークで見つかったほかのPC。</summary>
public sealed class PcInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Wake-on-LAN で使う MAC アドレス（16進の12文字）。</summary>
    public string Mac { get; set; } = "";
    [JsonIgnore] public bool Online { get; set; }
    [JsonIgnore] public bool Waking { get; set; }
}
