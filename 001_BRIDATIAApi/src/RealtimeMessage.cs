using System.Text.Json;

namespace BRIDATIA.Api;

/// <summary>One frame from Valrefen: {"evt": "...", "dt": {...}}.</summary>
public sealed record RealtimeMessage(string Evt, JsonElement Dt);
