/*
 * Declares the result and choice codes the core reports: why an adoption is refused, which button
 * a game card shows, friend actions, install phases and outcomes, launch, swap and uninstall
 * results, and launcher verbs. Each value takes an implicit ordinal from 0 in the order listed, so
 * reordering members changes their numeric values.
 */
namespace QuameTra.Core;

public enum AdoptionRefusal {
    Busy,
    NoFolder,
    AlreadyInstalled,
    UpdatePending,
    InUse,
    DriveRoot,
    LibraryNotAllowed,
    Link,
    PersonalFolder,
    LauncherFolder,
    OtherInstall,
    OtherGame,
    NotThisGame
}

public enum CardButton {
    Play,
    Install,
    Update,
    Repair,
    Buy,
    SteamOpen,
    SteamBuy,
    SteamUpdating,
    Shop,
    SteamSoon
}

public enum FriendAction {
    Accept,
    Decline,
    Remove,
    Block,
    Unblock
}

public enum InstallOutcome {
    Done,
    GameRunning,
    NoDiskSpace,
    VerificationFailed,
    DownloadFailed,
    SwapPending,
    RolledBack,
    OlderBuild,
    Busy,
    ReleaseMismatch,
    FolderNotPrivate,
    Cancelled
}

public enum InstallPhase {
    Downloading,
    Checking
}

public enum LaunchResult {
    Started,
    NotInstalled,
    NeedsRepair,
    SteamUpdating,
    NoExecutable,
    AlreadyRunning,
    SwapPending,
    StartFailed
}

public enum LauncherVerb {
    Install,
    Play,
    Update
}

/// <summary>
/// A pending swap also has its own value in InstallOutcome, LaunchResult and UninstallOutcome, so
/// each of those operations can report it separately.
/// </summary>
public enum SwapResult {
    Completed,
    RolledBack,
    Pending
}

public enum UninstallOutcome {
    Removed,
    NotInstalled,
    NotTrusted,
    GameRunning,
    Busy,
    SwapPending
}
