/*
 * Carries an uninstall's outcome, the entries left behind, and whether player data was deleted.
 */
using System.Collections.Generic;
using QuameTra.Manifest;

namespace QuameTra.Core;

public sealed record UninstallResult(UninstallOutcome Outcome, IReadOnlyList<string> LeftBehind, bool PlayerDataDeleted);
