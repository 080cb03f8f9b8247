/*
 * Attaches to a running process named Hearthstone and walks its Mono heap through UnitySpy to pull
 * the battle tag, owned cards, user decks and unopened packs. Every public read goes through Read,
 * which holds one lock, attaches on demand and turns any exception into null. When it does, it
 * drops the cached images and booster names so the next call reattaches. Field lookups use helpers
 * that try several candidate field names and yield null or 0 instead of throwing, so parsers skip
 * rows they cannot read.
 */
using System.Diagnostics;
using HackF5.UnitySpy;
using HackF5.UnitySpy.Offsets;
using HackF5.UnitySpy.ProcessFacade;
using BRIDATIA.Core.Models;

namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// Hearthstone memory reader built on HackF5.UnitySpy. Reads the runtime CollectionManager singleton
/// (Assembly-CSharp) for collection and decks, and the NetCache service for unopened packs.
///
/// The dbfId → cardId resolver is supplied by the caller so collection cardIds line up with the
/// card catalog; collection rows it cannot resolve are dropped.
/// </summary>
public sealed class UnitySpyMemoryReader : IHearthstoneMemoryReader, IDisposable
{
  private readonly Func<int, string?> _resolveDbfId;
  /// <summary>
  /// Guards all attachment state below; every public member locks it, so reads from different
  /// threads run one at a time.
  /// </summary>
  private readonly object _sync = new();

  private Process? _process;
  private UnityProcessFacade? _facade;
  private IAssemblyImage? _image;
  private IAssemblyImage? _servicesImage;
  /// <summary>
  /// Cached per attachment and cleared whenever the images are dropped.
  /// </summary>
  private Dictionary<int, string>? _boosterNames;

  public UnitySpyMemoryReader(Func<int, string?> resolveDbfId)
  {
    _resolveDbfId = resolveDbfId;
  }

  public bool IsAttached
  {
    // Reports cached state only and never attaches, so it stays false until some read has
    // attached.
    get { lock (_sync) { return _image != null && _process is { HasExited: false }; } }
  }

  public string? LocalPlayerName => Read(ReadBattleTag);

  public IReadOnlyList<CollectionCard>? ReadCollection() => Read(ReadCollectionCore);

  public IReadOnlyList<HearthstoneDeckData>? ReadDecks() => Read(ReadDecksCore);

  public IReadOnlyList<HearthstonePackData>? ReadPacks() => Read(ReadPacksCore);

  /// <summary>
  /// Shared entry for the public reads: it attaches if needed, then parses from the Assembly-CSharp
  /// image. Any exception from attaching or parsing clears the image caches, which forces
  /// EnsureAttached to reattach next time, and the caller just sees null.
  /// </summary>
  private T? Read<T>(Func<IAssemblyImage, T?> read) where T : class
  {
    lock (_sync)
    {
      try
      {
        if (!EnsureAttached()) return null;
        return read(_image!);
      }
      catch
      {
        _image = null;
        _servicesImage = null;
        _boosterNames = null;
        return null;
      }
    }
  }

  private bool EnsureAttached()
  {
    // The attachment is reused while the image exists and the process is alive; otherwise every
    // cache is dropped and the old Process handle disposed before searching again.
    if (_image != null && _process is { HasExited: false }) return true;

    _image = null;
    _servicesImage = null;
    _boosterNames = null;
    _process?.Dispose();
    // With several matching processes, the first one returned is used.
    _process = Process.GetProcessesByName("Hearthstone").FirstOrDefault();
    if (_process == null) return false;

    var exe = _process.MainModule?.FileName;
    if (exe == null) return false;

    // Mono offsets are chosen from the executable file before the Assembly-CSharp image is opened;
    // a null image counts as not attached.
    var offsets = MonoLibraryOffsets.GetOffsets(exe, true);
    _facade = new UnityProcessFacade(new ProcessFacadeWindows(_process), offsets);
    _image = AssemblyImageFactory.Create(_facade, "Assembly-CSharp");
    return _image != null;
  }

  /// <summary>
  /// Opened on first use and cached; null while no facade exists.
  /// </summary>
  private IAssemblyImage? ServicesImage =>
    _servicesImage ??= _facade == null ? null : AssemblyImageFactory.Create(_facade, "Blizzard.T5.ServiceLocator");

  private IReadOnlyList<CollectionCard>? ReadCollectionCore(IAssemblyImage image)
  {
    var cardsList = ListItems(Obj(StaticInstance(image, "CollectionManager"), "m_collectibleCards"));
    if (cardsList == null) return null;

    var byCard = new Dictionary<string, int[]>(StringComparer.Ordinal); // normal, golden, diamond, signature
    foreach (var item in cardsList)
    {
      if (item is not IManagedObjectInstance card) continue;
      var owned = Int(card, "<OwnedCount>k__BackingField", "m_ownedCount");
      // Unowned rows are skipped before resolving the id, so the resolver is only called for owned
      // cards.
      if (owned <= 0) continue;

      var cardId = _resolveDbfId(Int(card, "m_CardDbId", "m_cardDbId"));
      if (cardId == null) continue;

      var premium = Int(card, "m_PremiumType", "m_premiumType");
      // Example: two rows for one cardId, premium 0 with 2 owned and premium 1 with 1 owned, give
      // Normal 2 and Golden 1. A premium outside 0 to 3 still creates the entry but adds nothing
      // to it.
      if (!byCard.TryGetValue(cardId, out var counts)) byCard[cardId] = counts = new int[4];
      if (premium >= 0 && premium < 4) counts[premium] += owned;
    }

    // A collection with nothing owned or nothing resolvable returns null, so a composite caller
    // can fall back.
    if (byCard.Count == 0) return null;
    return byCard.Select(kv => new CollectionCard
    {
      CardId = kv.Key,
      Normal = kv.Value[0],
      Golden = kv.Value[1],
      Diamond = kv.Value[2],
      Signature = kv.Value[3],
    }).ToList();
  }

  private IReadOnlyList<HearthstoneDeckData>? ReadDecksCore(IAssemblyImage image)
  {
    // m_decks is read as a dictionary through its valueSlots array; slots whose object type is not
    // named CollectionDeck are skipped below.
    var entries = Arr(Obj(StaticInstance(image, "CollectionManager"), "m_decks"), "valueSlots");
    if (entries == null) return null;

    var decks = new List<HearthstoneDeckData>();
    foreach (var item in entries)
    {
      if (item is not IManagedObjectInstance deck) continue;
      if (deck.TypeDefinition?.Name != "CollectionDeck") continue;
      if (Int(deck, "<Type>k__BackingField", "m_type") != 1) continue; // 1 = user-edited decks only

      var cards = new List<DeckCard>();
      foreach (var slotObj in ListItems(Obj(deck, "m_slots")) ?? Array.Empty<object>())
      {
        if (slotObj is not IManagedObjectInstance slot) continue;

        var cardId = Str(slot, "m_cardId", "<CardId>k__BackingField");
        if (cardId == null) continue;
        // m_count is itself a list, summed to get the copies in the deck; items 1 and 1 give 2.
        var count = SumList(Obj(slot, "m_count"));
        if (count <= 0) continue;

        cards.Add(new DeckCard(cardId, count));
      }
      // Decks with no readable cards are left out entirely.
      if (cards.Count == 0) continue;

      // Missing fields fall back to 0 for id and format, null for the hero, and the placeholder
      // name.
      decks.Add(new HearthstoneDeckData(
        Long(deck, "ID", "m_deckId", "<DeckId>k__BackingField"),
        Str(deck, "m_name", "<Name>k__BackingField") ?? "Imported Deck",
        Str(deck, "<HeroCardID>k__BackingField", "m_currentDisplayHeroCardId"),
        Int(deck, "<FormatType>k__BackingField", "m_formatType"),
        cards));
    }

    // Unlike the collection and packs, no decks gives an empty list rather than null, so a
    // composite caller does not fall back.
    return decks;
  }

  private IReadOnlyList<HearthstonePackData>? ReadPacksCore(IAssemblyImage image)
  {
    // Packs come from the NetCache service, found through the services image rather than the image
    // passed in. Its m_netCache dictionary is scanned for the NetCacheBoosters entry.
    var entries = Arr(Obj(FindService("NetCache"), "m_netCache"), "valueSlots");
    if (entries == null) return null;

    IManagedObjectInstance? boosters = null;
    foreach (var item in entries)
    {
      if (item is IManagedObjectInstance entry && entry.TypeDefinition?.Name == "NetCacheBoosters")
      {
        boosters = entry;
        break;
      }
    }

    // With no NetCacheBoosters entry found, boosters stays null, Obj passes that through, and the
    // method returns null.
    var stacks = ListItems(Obj(boosters, "<BoosterStacks>k__BackingField", "m_boosterStacks"));
    if (stacks == null) return null;

    var names = BoosterNames(image);
    var packs = new List<HearthstonePackData>();
    foreach (var item in stacks)
    {
      if (item is not IManagedObjectInstance stack) continue;
      var id = Int(stack, "<Id>k__BackingField", "m_id");
      // Non-positive ids are skipped; an id without a cached name is labelled like "Pack #17".
      if (id <= 0) continue;

      packs.Add(new HearthstonePackData(
        id,
        names.TryGetValue(id, out var name) ? name : $"Pack #{id}",
        Int(stack, "<Count>k__BackingField", "m_count"),
        Int(stack, "<EverGrantedCount>k__BackingField", "m_everGrantedCount")));
    }

    // Null when no stack survived, so a caller can fall back.
    return packs.Count == 0 ? null : packs;
  }

  /// <summary>Looks up a service instance (e.g. "NetCache", "Network") via the static ServiceManager.</summary>
  private IManagedObjectInstance? FindService(string serviceTypeName)
  {
    // Reads the static s_runtimeServices holder, then scans the backing _entries array of its
    // m_services dictionary and returns the first service whose type name matches.
    var runtimeServices = this.ServicesImage?.GetTypeDefinition("Blizzard.T5.Services.ServiceManager")
      ?.GetStaticValue<IManagedObjectInstance>("s_runtimeServices");

    // Dictionary entries: free slots can hold an entry whose .value is null.
    var entries = Arr(Obj(runtimeServices, "m_services"), "_entries");
    if (entries == null) return null;

    foreach (var item in entries)
    {
      if (item is not IManagedObjectInstance entry) continue;
      // Obj passes a null value through, so such a slot simply fails the name test.
      var service = Obj(Obj(entry, "value"), "<Service>k__BackingField", "m_service");
      if (service?.TypeDefinition?.Name == serviceTypeName) return service;
    }

    return null;
  }

  /// <summary>GameDbf.Booster (dbfId → display name) via managed string fields.</summary>
  private Dictionary<int, string> BoosterNames(IAssemblyImage image)
  {
    // The result is cached even when empty or partial, so a failed name read is not retried until
    // a reattach or a failing Read clears it.
    if (_boosterNames != null) return _boosterNames;

    var names = new Dictionary<int, string>();
    try
    {
      var boosterDbf = image.GetTypeDefinition("GameDbf")?.GetStaticValue<IManagedObjectInstance>("Booster");
      foreach (var item in ListItems(Obj(boosterDbf, "m_records")) ?? Array.Empty<object>())
      {
        if (item is not IManagedObjectInstance record) continue;
        var id = Int(record, "m_ID", "m_id");
        if (id <= 0) continue;

        var name = LocValue(Obj(record, "m_name"));
        // A later record with the same id overwrites an earlier one.
        if (name != null) names[id] = name;
      }
    }
    catch
    {
      // name badge falls back to "Pack #N"
    }

    _boosterNames = names;
    return names;
  }

  /// <summary>Text of a LocValue: m_currentLocaleValue, or else the first non-empty entry of m_locValues.</summary>
  private static string? LocValue(IManagedObjectInstance? loc)
  {
    if (loc == null) return null;

    var current = Str(loc, "m_currentLocaleValue", "<CurrentLocaleValue>k__BackingField");
    if (current != null) return current;

    foreach (var value in ListItems(Obj(loc, "m_locValues")) ?? Array.Empty<object>())
    {
      // Items may be plain strings or objects carrying m_locValue; empty strings are passed over.
      if (value is string s && s.Length > 0) return s;
      if (value is IManagedObjectInstance li && Str(li, "m_locValue") is { } text) return text;
    }

    return null;
  }

  /// <summary>Sum of an integer list's live items (slots beyond _size are stale).</summary>
  private static int SumList(IManagedObjectInstance? list)
  {
    var sum = 0;
    foreach (var item in ListItems(list) ?? Array.Empty<object>())
    {
      // An item that cannot be converted counts as zero instead of failing the whole sum.
      try { sum += Convert.ToInt32(item); }
      catch { }
    }
    return sum;
  }

  private string? ReadBattleTag(IAssemblyImage image)
  {
    // Follows BnetPresenceMgr.s_instance through m_myPlayer, m_account and m_battleTag; any
    // missing link yields null.
    var account = Obj(
      Obj(StaticInstance(image, "BnetPresenceMgr"), "m_myPlayer"),
      "m_account");
    return Str(Obj(account, "m_battleTag"), "m_name", "<Name>k__BackingField", "Name");
  }

  /// <summary>
  /// Singletons are read from a static field named s_instance, and a missing type gives null.
  /// </summary>
  private static IManagedObjectInstance? StaticInstance(IAssemblyImage image, string typeName) =>
    image.GetTypeDefinition(typeName)?.GetStaticValue<IManagedObjectInstance>("s_instance");

  /// <summary>
  /// Null-tolerant field read (the indexer throws when a field is absent): tries each
  /// candidate name in order and returns the first non-null managed-object result.
  /// </summary>
  private static IManagedObjectInstance? Obj(IManagedObjectInstance? owner, params string[] names)
  {
    if (owner == null) return null;
    foreach (var name in names)
    {
      try
      {
        // A field holding a non-object value is treated like a missing one, and the next name is
        // tried.
        if (owner[name] is IManagedObjectInstance result) return result;
      }
      catch { }
    }

    return null;
  }

  /// <summary>Same resilient lookup for array fields.</summary>
  private static object[]? Arr(IManagedObjectInstance? owner, params string[] names)
  {
    if (owner == null) return null;
    foreach (var name in names)
    {
      try
      {
        if (owner[name] is object[] result) return result;
      }
      catch { }
    }

    return null;
  }

  /// <summary>
  /// Live items of an array-backed list: the backing array keeps slots beyond <c>_size</c>
  /// holding removed values, so cut to the live size.
  /// </summary>
  private static object[]? ListItems(IManagedObjectInstance? list)
  {
    if (list == null) return null;
    if (Arr(list, "_items", "m_items") is not { } items) return null;

    // A missing size field reads as 0, which yields an empty list. Example: _size 3 over an 8-slot
    // array returns the first 3 items, while -1 or 9 returns all 8.
    var size = Int(list, "_size", "m_size");
    // _size 0 is an empty list, whatever its 8 slots still hold.
    if (size < 0 || size > items.Length) size = items.Length; // corrupt count: all slots

    return items.Take(size).ToArray();
  }

  private static int Int(IManagedObjectInstance? owner, params string[] names)
  {
    if (owner == null) return 0;
    foreach (var name in names)
    {
      try
      {
        // Returns from the first name whose read converts. A null field value converts to 0 and
        // still ends the search, so later names are not tried.
        return Convert.ToInt32(owner[name]);
      }
      catch
      {
      }
    }

    return 0;
  }

  private static long Long(IManagedObjectInstance? owner, params string[] names)
  {
    if (owner == null) return 0;
    foreach (var name in names)
    {
      try
      {
        // Same first-success rule as Int, widened to 64 bits.
        return Convert.ToInt64(owner[name]);
      }
      catch
      {
      }
    }

    return 0;
  }

  private static string? Str(IManagedObjectInstance? owner, params string[] names)
  {
    if (owner == null) return null;
    foreach (var name in names)
    {
      try
      {
        // Empty strings count as missing, so the next candidate name is tried.
        if (owner[name] is string value && value.Length > 0) return value;
      }
      catch
      {
      }
    }

    return null;
  }

  public void Dispose()
  {
    // Runs under the lock so it cannot interleave with a read; a later read reattaches from
    // scratch.
    lock (_sync)
    {
      _process?.Dispose();
      _process = null;
      _facade = null;
      _image = null;
      _servicesImage = null;
      _boosterNames = null;
    }
  }
}
