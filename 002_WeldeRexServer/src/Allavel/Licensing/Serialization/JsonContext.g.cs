#nullable enable

using System.Text.Json.Serialization;

namespace Allavel.Licensing.Serialization
{
    [JsonSerializable(typeof(global::Allavel.Licensing.LicenceClaims))]
    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
    internal sealed partial class JsonContext : JsonSerializerContext
    {
    }
}
