using QuameTra.Core.Steam;
using QuameTra.Manifest;

namespace QuameTra.Core;

/// <summary>One copy of a game as the card shows it. The facts, not the words — the UI
/// owns the wording, and owned-elsewhere is a normal row, never a search for a duplicate.</summary>
public sealed record CopyState(
    string Channel,
    bool   Installed,
    string Version,
    bool   UpdateAvailable,
    bool   SteamNeedsUpdate);

/// <summary>Everything a game card shows, already decided. The shell renders this and nothing
/// else.</summary>
public sealed record GameCard(
    string             GameId,
    LocalizedText      Name,
    IReadOnlyList<CopyState> Copies,
    IReadOnlyList<CardButton> Buttons,
    string?            ShopUrl,
    string?            StoreUrl,
    string?            SteamStoreUri);

/// <summary>Catalog entry + local state -> card. Pure: play by default, update only when
/// an update is available.</summary>
public static class CardBuilder
{
    /// <summary>
    /// Builds the card from installed copies first: a site copy gives Update or Play plus Repair, a
    /// Steam copy gives its own button, and only with no copy at all do Install, RequestAccess or a
    /// Steam store entry appear.
    /// </summary>
    public static GameCard Build(
        CatalogGame game, InstalledGame? site, SteamInstall? steam,
        bool updateAvailable, bool hasEntitlement)
    {
        var copies  = new List<CopyState>();
        var buttons = new List<CardButton>();

        // A Steam install counts only when fully installed or waiting on an update; a partial
        // download adds no row and no button.
        bool steamKnown = steam is { FullyInstalled: true } or { NeedsUpdate: true };

        if (site is not null)
        {
            // `updateAvailable` belongs to the site copy only: a Steam copy never shows it,
            // its own update state comes from Steam.
            copies.Add(new CopyState("site", true, site.Version,
                                     updateAvailable, false));
            buttons.Add(updateAvailable ? CardButton.Update : CardButton.Play);
            buttons.Add(CardButton.Repair);
        }

        if (steamKnown)
        {
            // The Steam row shows the build id as its version, formatted invariant so it never
            // picks up digit grouping or a culture's digits.
            copies.Add(new CopyState("steam", true,
                                     steam!.BuildId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                     false, steam.NeedsUpdate));
            buttons.Add(steam.NeedsUpdate ? CardButton.SteamUpdating : CardButton.SteamOpen);
        }

        // Acquisition buttons only when nothing is installed, so an owned game never also offers
        // Install or RequestAccess.
        if (copies.Count == 0)
        {
            // An "open" game skips the entitlement check: everyone gets Install and a Steam Play
            // button instead of the store page.
            bool openToAll = game.Install == "open";
            if (game.Site is not null)  buttons.Add(openToAll || hasEntitlement ? CardButton.Install
                                                                                : CardButton.Buy);
            if (game.Steam is not null) buttons.Add(openToAll ? CardButton.SteamOpen : CardButton.SteamBuy);
        }

        // No Steam channel yet — a dead control that says why.
        if (game.Steam is null) buttons.Add(CardButton.SteamSoon);

        return new GameCard(
            game.Id, game.Name, copies, buttons,
            game.Links.Shop, game.Links.Site,
            game.Steam is { } s ? SteamLibrary.StoreUri(s.AppId) : null);
    }
}
