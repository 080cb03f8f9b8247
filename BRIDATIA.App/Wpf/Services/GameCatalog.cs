/*
 * Indexes the supplied game modules by descriptor id, then exposes their descriptors as a fixed
 * list and looks modules up by id.
 */
using System.Collections.Generic;
using System.Linq;
using BRIDATIA.Core.Abstractions;
using BRIDATIA.Core.Models;

namespace BRIDATIA.App.Services;

/// <summary>Registry of game modules; drives the global game selector.</summary>
public sealed class GameCatalog
{
    private readonly Dictionary<GameId, IGameModule> _modules;

    public GameCatalog(IEnumerable<IGameModule> modules)
    {
        // Two modules with the same descriptor id make ToDictionary throw, so construction fails.
        _modules = modules.ToDictionary(m => m.Descriptor.Id);
        All = _modules.Values.Select(m => m.Descriptor).ToList();
    }

    public IReadOnlyList<GameDescriptor> All { get; }

    /// <summary>
    /// An unknown id gives null instead of throwing.
    /// </summary>
    public IGameModule? Module(GameId id) => _modules.TryGetValue(id, out var m) ? m : null;
    public IEnumerable<IGameModule> Modules => _modules.Values;
}
