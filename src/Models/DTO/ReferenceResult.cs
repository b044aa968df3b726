using System.Text.Json.Serialization;

namespace Administration.Data.Models.DTO;

public class ReferenceResult
{
    [JsonPropertyName("GroupReference")]
    public string Reference { get; set; }
    public Guid Id { get; set; }
}
