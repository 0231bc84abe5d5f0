/*
 * Defines one flat message shape for every control frame. Each property maps to a fixed camelCase
 * JSON name through JsonPropertyName, so the names on the wire stay fixed even if a C# property is
 * renamed. Every field except Kind is nullable, so one class serves every kind, and a field that a
 * message doesn't use stays null.
 */
using System.Text.Json.Serialization;

namespace EvleLia.Protocol;

/// <summary>
/// Her kontrol çerçevesinin JSON gövdesi (Wire Control). Kind hangi alanların dolu olduğunu söyler;
/// Json.Options ile yazılır, null alanlar yazılmaz.
/// </summary>
public sealed class ControlMessage
{
    /// <summary>
    /// Kind defaults to the empty string, so a deserialized message with no "kind" member still has
    /// a non-null Kind.
    /// </summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("fingerprint")] public string? Fingerprint { get; set; }
    [JsonPropertyName("machineName")] public string? MachineName { get; set; }
    [JsonPropertyName("user")] public string? User { get; set; }
    [JsonPropertyName("pass")] public string? Pass { get; set; }
    [JsonPropertyName("newPass")] public string? NewPass { get; set; }
    [JsonPropertyName("publicIp")] public string? PublicIp { get; set; }
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("ids")] public string[]? Ids { get; set; }
    [JsonPropertyName("targetId")] public string? TargetId { get; set; }
    [JsonPropertyName("sessionId")] public string? SessionId { get; set; }
    /// <summary>
    /// The value-type fields are nullable (bool?, int?), so an absent field can be told apart from
    /// false or 0.
    /// </summary>
    [JsonPropertyName("accept")] public bool? Accept { get; set; }
    [JsonPropertyName("resolved")] public bool? Resolved { get; set; }
    [JsonPropertyName("rating")] public int? Rating { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("deviceId")] public string? DeviceId { get; set; }
    [JsonPropertyName("ok")] public bool? Ok { get; set; }
    [JsonPropertyName("fullName")] public string? FullName { get; set; }
    [JsonPropertyName("email")] public string? Email { get; set; }
    [JsonPropertyName("maskedPhone")] public string? MaskedPhone { get; set; }
    [JsonPropertyName("onlineIds")] public string[]? OnlineIds { get; set; }
    [JsonPropertyName("ticket")] public ConnectionTicket? Ticket { get; set; }
    [JsonPropertyName("signature")] public string? Signature { get; set; }
    [JsonPropertyName("role")] public string? Role { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
}
