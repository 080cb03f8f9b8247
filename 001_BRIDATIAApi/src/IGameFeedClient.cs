using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Api;

/// <summary>
/// Submits a <see cref="GameFeedEntry"/> to the backend.
/// </summary>
public interface IGameFeedClient
{
    /// <summary>
    /// Returns no result, so a caller learns only of completion or a thrown exception.
    /// </summary>
    Task SubmitAsync(GameFeedEntry entry, CancellationToken ct = default);
}
