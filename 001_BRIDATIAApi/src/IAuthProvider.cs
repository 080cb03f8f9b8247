using BRIDATIA.Core.Models;

namespace BRIDATIA.Api;

public interface IAuthProvider
{
    string? CurrentAccessToken { get; }
}
