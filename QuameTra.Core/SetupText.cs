/*
 * Each message comes in three fixed translations, Turkish, English and German, and every property
 * or method hands them to Pick, which chooses one by the stored language code. The constructor
 * replaces any code that Languages.IsSupported rejects with Languages.English. For builds an
 * instance from the saved settings. Messages that take arguments splice them unchanged into each
 * translation, so the caller must already have localized names, paths or details.
 */
using System.Globalization;
using QuameTra.Manifest;

namespace QuameTra.Core;

/// <summary>
/// The bootstrap and setup screens speak the launcher's own language, taken from its
/// saved settings.
/// </summary>
public sealed class SetupText
{
    /// <summary>
    /// Only "tr" and "de" get their own text from Pick. Any other code, whether it was kept here or
    /// replaced, gets the English string.
    /// </summary>
    public SetupText(string language)
    {
        Language = Languages.IsSupported(language) ? language : Languages.English;
    }

    public string Language { get; }

    /// <summary>
    /// A new SettingsStore is created and loaded on every call, so each call reads the settings as
    /// they are saved at that moment.
    /// </summary>
    public static SetupText For(LauncherPaths paths, IPlatform platform) =>
        new(new SettingsStore(paths, platform).Load().Language);

    /// <summary>
    /// Matching is exact and case-sensitive: "TR" or "de-DE" falls through to the English text.
    /// </summary>
    private string Pick(string tr, string en, string de) => Language switch
    {
        "tr" => tr,
        "de" => de,
        _ => en,
    };

    /// <summary>
    /// The text's own translation; the English one stands in whenever the German one is empty.
    /// </summary>
    public string Name(LocalizedText text) => Pick(text.Tr, text.En,
        string.IsNullOrEmpty(text.De) ? text.En : text.De);

    public string Connecting => Pick("Bağlanılıyor…", "Connecting…", "Verbindung wird hergestellt…");
    public string Installing => Pick("Seltavik Games Başlatıcı kuruluyor",
        "Installing Seltavik Games Launcher", "Seltavik Games Launcher wird installiert");
    public string CheckingSignature => Pick("İmza doğrulanıyor…",
        "Checking the signature…", "Signatur wird geprüft…");
    public string Starting => Pick("Açılıyor…", "Starting…", "Seltavik Games Launcher startet…");
    public string InstallFailed => Pick("Seltavik Games Başlatıcı kurulamadı",
        "Seltavik Games Launcher could not be installed",
        "Seltavik Games Launcher konnte nicht installiert werden");
    public string TryAgain => Pick("Tekrar dene", "Try again", "Erneut versuchen");
    public string Close => Pick("Kapat", "Close", "Schließen");

    /// <summary>
    /// Sizes arrive already in megabytes and are printed as given. Only the speed and the remaining
    /// time are formatted here.
    /// </summary>
    public string Downloading(long doneMb, long totalMb, double mbPerSecond,
        double? secondsLeft)
    {
        // Formatting with the invariant culture gives a dot and one decimal, for example 12.46
        // becomes "12.5". The next line then turns it into "12,5" whenever Language is anything
        // but "en".
        string speed = mbPerSecond.ToString("0.0", CultureInfo.InvariantCulture);
        if (Language != "en") speed = speed.Replace('.', ',');
        // With no estimate the tail is empty. Otherwise the seconds are rounded to a whole number,
        // for example 42.6 becomes "43 s left" in English.
        string tail = secondsLeft is { } s
            ? " · " + Pick($"{s:0} sn kaldı", $"{s:0} s left", $"noch {s:0} s")
            : "";
        return Pick($"İndiriliyor: {doneMb} / {totalMb} MB · {speed} MB/sn",
                   $"Downloading: {doneMb} / {totalMb} MB · {speed} MB/s",
                   $"Download: {doneMb} / {totalMb} MB · {speed} MB/s")
               + tail;
    }

    public string NotFinished => Pick("Kurulum tamamlanamadı.", "The install did not finish.",
        "Die Installation wurde nicht abgeschlossen.");

    /// <summary>
    /// The reason is appended verbatim after the colon, with no translation of its own.
    /// </summary>
    public string NotFinishedBecause(string reason) =>
        Pick("Kurulum tamamlanamadı: " + reason, "The install did not finish: " + reason,
            "Die Installation wurde nicht abgeschlossen: " + reason);

    /// <summary>A plain-language sentence per failure the diagnostics file already names.</summary>
    public string Proxy => Pick(
        "Ağın bir proxy izni istiyor. Ağ yöneticine danış ya da başka bir ağdan dene.",
        "Your network's proxy asks for sign-in. Ask your network admin or try another network.",
        "Dein Netzwerk verlangt eine Proxy-Anmeldung. Frag deinen Netzwerkadministrator oder versuch es in einem anderen Netzwerk.");

    /// <summary>
    /// Used when the download server cannot be reached. It tells the user to check their connection
    /// and try again.
    /// </summary>
    public string Network => Pick(
        "İndirme sunucusuna ulaşılamadı. İnternet bağlantını kontrol edip tekrar dene.",
        "The download server cannot be reached. Check your connection and try again.",
        "Der Download-Server ist nicht erreichbar. Prüfe deine Internetverbindung und versuch es noch einmal.");

    /// <summary>
    /// Tells the user that a downloaded file failed verification and was deleted.
    /// </summary>
    public string Verify => Pick(
        "İndirilen dosya doğrulanamadı ve silindi. Tekrar dene; sürerse daha sonra dene.",
        "A downloaded file did not verify and was removed. Try again; if it persists, try later.",
        "Eine heruntergeladene Datei war fehlerhaft und wurde gelöscht. Versuch es noch einmal, notfalls etwas später.");

    /// <summary>
    /// The detail is placed on its own line in parentheses after the sentence, in every language.
    /// </summary>
    public string Disk(string detail) => Pick(
        "Kurulum klasörüne yazılamadı. Diskte yer açıp ya da açık bir Seltavik Games Başlatıcı varsa kapatıp tekrar dene.\n(" + detail + ")",
        "The install folder cannot be written. Free disk space or close a running Seltavik Games Launcher, then try again.\n(" + detail + ")",
        "In den Installationsordner kann nicht geschrieben werden. Schaff Platz auf der Festplatte oder schließ einen geöffneten Seltavik Games Launcher und versuch es dann noch einmal.\n(" + detail + ")");

    /// <summary>
    /// Reports that the release signature did not verify and that nothing was installed.
    /// </summary>
    public string Trust => Pick(
        "Sürüm imzası doğrulanamadı; kurulum durdu. Daha sonra tekrar dene.",
        "The release signature did not verify; nothing was installed. Try again later.",
        "Die Signatur der Version ließ sich nicht prüfen, es wurde nichts installiert. Versuch es später noch einmal.");

    /// <summary>
    /// Same wording pattern as Trust, but about the release information rather than the signature.
    /// </summary>
    public string ReleaseInfo => Pick(
        "Sürüm bilgisi doğrulanamadı; kurulum durdu. Daha sonra tekrar dene.",
        "The release information did not verify; nothing was installed. Try again later.",
        "Die Versionsangaben ließen sich nicht prüfen, es wurde nichts installiert. Versuch es später noch einmal.");

    /// <summary>
    /// Both figures are inserted as whole megabytes. No conversion or comparison happens here.
    /// </summary>
    public string Space(long neededMb, long freeMb) => Pick(
        $"Diskte yeterli yer yok: en az {neededMb} MB gerekiyor, {freeMb} MB boş.",
        $"Not enough disk space: at least {neededMb} MB needed, {freeMb} MB free.",
        $"Nicht genug Speicherplatz: Mindestens {neededMb} MB werden gebraucht, frei sind {freeMb} MB.");

    /// <summary>
    /// The offset is rounded to whole hours, so 2.7 prints as 3. A negative value keeps its minus
    /// sign.
    /// </summary>
    public string Clock(double hours) => Pick(
        $"Bilgisayarının saati yanlış görünüyor (fark: {hours:0} saat). Saati düzeltip tekrar dene.",
        $"Your computer's clock looks wrong (off by {hours:0} hours). Fix it and try again.",
        $"Die Uhr deines Computers scheint falsch zu gehen (Abweichung: {hours:0} Stunden). Stell sie richtig und versuch es noch einmal.");

    // Uninstall prompts and outcomes, in the same language as the rest of setup.
    public string RemoveGames => Pick("Kurulu oyunlar da kaldırılsın mı?",
        "Remove installed games too?", "Installierte Spiele ebenfalls entfernen?");

    /// <summary>
    /// Asked as a separate question from removing the games themselves, and it warns that the
    /// deletion cannot be undone.
    /// </summary>
    public string DeletePlayerData => Pick(
        "Oyuncu verileri (kayıtlar) da silinsin mi? Bu geri alınamaz.",
        "Also delete player data (saves)? This cannot be undone.",
        "Spielerdaten (Spielstände) ebenfalls löschen? Das lässt sich nicht rückgängig machen.");

    /// <summary>
    /// The game name is placed first in Turkish and German and in the middle in English, following
    /// each language's word order.
    /// </summary>
    public string ConfirmUninstall(string game) =>
        Pick(game + " kaldırılsın mı?", "Uninstall " + game + "?", game + " deinstallieren?");

    /// <summary>
    /// Shown when the game is still open; the user is asked to close it first.
    /// </summary>
    public string GameRunning(string game) => Pick(
        game + " açık, önce oyunu kapat.", game + " is running; close it first.",
        game + " läuft noch. Schließ das Spiel zuerst.");

    public string GameNotUninstalled(string game) => Pick(
        game + " kaldırılamadı.", game + " could not be uninstalled.",
        game + " konnte nicht deinstalliert werden.");

    /// <summary>
    /// The root path is appended at the end, so the user can see which folder was kept.
    /// </summary>
    public string GamesLeftInRoot(string root) => Pick(
        "Bazı oyunlar Seltavik Games Başlatıcı klasöründe, yerinde bırakıldı: " + root,
        "Some games live in the Seltavik Games Launcher folder; it was left in place: " + root,
        "Einige Spiele liegen im Ordner des Seltavik Games Launchers, deshalb bleibt er erhalten: " + root);

    /// <summary>
    /// Names the folder where the games were kept.
    /// </summary>
    public string GamesKept(string folder) => Pick(
        "Oyunların korundu: " + folder, "Your games were kept in: " + folder,
        "Deine Spiele sind hier geblieben: " + folder);

    /// <summary>
    /// Like GamesLeftInRoot, but the folder was kept because the games could not be moved.
    /// </summary>
    public string GamesNotMoved(string root) => Pick(
        "Oyunlar taşınamadı, Seltavik Games Başlatıcı klasörü yerinde bırakıldı: " + root,
        "The games could not be moved; the Seltavik Games Launcher folder was left in place: " + root,
        "Die Spiele ließen sich nicht verschieben, deshalb bleibt der Ordner des Seltavik Games Launchers erhalten: " + root);
}
