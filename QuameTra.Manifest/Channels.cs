namespace QuameTra.Manifest;

/// <summary>
/// The site download channel: releases live under DownloadRoot, one folder per channel.
/// </summary>
public sealed record SiteChannel(string DownloadRoot);

/// <summary>
/// The Steam channel, named by the Steam app id.
/// </summary>
public sealed record SteamChannel(long AppId);

/// <summary>
/// A game's pages: its site, its shop and its Steam store entry; each may be absent.
/// </summary>
public sealed record StoreLinks(string? Site, string? Shop, string? Steam);
