using System.Text.Json.Serialization;
using Iptv.Services;

namespace Iptv.Models;

/// <summary>A provider's category of channels, movies or series. Saved with the Library.</summary>
public sealed class Category
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>The country code found in the name ("SE| Sport" → SE), or null.</summary>
    public string? Country { get; set; }

    /// <summary>The name without its country prefix.</summary>
    [JsonIgnore] public string DisplayName => Countries.StripPrefix(Name);
}
