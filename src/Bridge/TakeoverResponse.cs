/*
 * Deserialization shape holding a private-mode flag and a customer list, which stays empty when
 * the field is absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace evvoVik.Bridge;

public class TakeoverResponse
{
    [JsonPropertyName("private_mode")]
    public bool PrivateMode { get; set; }

    [JsonPropertyName("customers")]
    public List<CustomerDto> Customers { get; set; } = new();
}
