/*
 * Immutable scan outcome: total and unique password counts, per-item field findings with
 * occurrence counts, and the check timestamp.
 */
using System;
using System.Collections.Generic;

namespace Pritabex.Application.Security;

public sealed record CompromisedPasswordFinding(Guid ItemId, string ItemTitle, string FieldLabel, long Occurrences);

public sealed record CompromisedPasswordScanResult(
    int PasswordsChecked,
    int UniquePasswordsChecked,
    IReadOnlyList<CompromisedPasswordFinding> Findings,
    DateTimeOffset CheckedAt);
