/*
 * Immutable records model two issued documents, a game catalog and an announcement list, each
 * carrying a schema number and issue time alongside its entries.
 */
using System;
using System.Collections.Generic;

namespace QuameTra.Manifest;

/// <summary>
/// The last five parameters default to null, so a game can be built without them.
/// </summary>
public sealed record CatalogGame(
    string Id,
    LocalizedText Name,
    SiteChannel Site,
    SteamChannel Steam,
    string Install,
    StoreLinks Links,
    string AnnouncementsUrl,
    string NotesUrl,
    string? PlayerDataDir = null,
    string? Icon = null,
    string? Hero = null,
    string? Handoff = null,
    LocalizedText? Blurb = null);

public sealed record CatalogDocument(
    int Schema,
    DateTimeOffset Issued,
    IReadOnlyList<CatalogGame> Games);

/// <summary>
/// From is required, while Until is nullable and may be left unset.
/// </summary>
public sealed record Announcement(
    string Id,
    string Game,
    string Kind,
    LocalizedText Title,
    LocalizedText Body,
    DateTimeOffset From,
    DateTimeOffset? Until);

public sealed record AnnouncementsDocument(
    int Schema,
    DateTimeOffset Issued,
    IReadOnlyList<Announcement> Items);
