-- IxneLor data collector. Notes the characters and guilds you come across in
-- IxneLorDB (SavedVariables); the game writes it to WTF/Account/<account>/
-- SavedVariables/IxneLor.lua on logout or /reload, where the companion reads it.
local addonName = ...
local GetMetadata = C_AddOns and C_AddOns.GetAddOnMetadata or GetAddOnMetadata

-- One entry per key in a collection: its fields, plus when it was first (at)
-- and last (last) seen, in seconds.
local function Note(collection, key, fields)
    local now = time()
    local entry = IxneLorDB[collection][key] or { at = now }
    for k, v in pairs(fields) do
        entry[k] = v
    end
    entry.last = now
    IxneLorDB[collection][key] = entry
end

local function Record(unit)
    if not IxneLorDB or not UnitIsPlayer(unit) then
        return
    end
    local name, realm = UnitFullName(unit)
    if not name then
        return
    end
    if not realm or realm == "" then
        realm = GetRealmName()
    end
    local guild, rank = GetGuildInfo(unit)
    local _, class = UnitClass(unit)
    local _, race = UnitRace(unit)
    Note("characters", name .. "-" .. realm, {
        realm = realm,
        level = UnitLevel(unit),
        class = class,
        race = race,
        faction = UnitFactionGroup(unit),
        guild = guild,
        rank = rank,
        zone = GetRealZoneText(),
        own = UnitIsUnit(unit, "player") or nil,
    })
    if guild then
        Note("guilds", guild .. "-" .. realm, { realm = realm, faction = UnitFactionGroup(unit) })
    end
end

local frame = CreateFrame("Frame")
frame:RegisterEvent("ADDON_LOADED")
frame:RegisterEvent("PLAYER_LOGIN")
frame:RegisterEvent("PLAYER_TARGET_CHANGED")
frame:RegisterEvent("PLAYER_LOGOUT")
frame:SetScript("OnEvent", function(_, event, arg)
    if event == "ADDON_LOADED" then
        if arg == addonName then
            IxneLorDB = IxneLorDB or {}
            IxneLorDB.schema = 1
            IxneLorDB.version = GetMetadata(addonName, "Version")
            IxneLorDB.export = { "characters", "guilds" }
            IxneLorDB.characters = IxneLorDB.characters or {}
            IxneLorDB.guilds = IxneLorDB.guilds or {}
        end
    elseif event == "PLAYER_TARGET_CHANGED" then
        Record("target")
    else
        Record("player")
    end
end)
