/*
 * An immutable record that groups a server item with its section number, category segments,
 * disposition, message, fingerprint and three password flags.
 */
using System.Collections.Generic;
using Pritabex.Domain;

namespace Pritabex.Application.Imports;

/// <summary>
/// Record equality compares CategorySegments by list reference, so two candidates holding equal but
/// separate lists are not equal.
/// </summary>
internal sealed record WinScpImportCandidate(
    int SectionNumber,
    ServerItem Item,
    IReadOnlyList<string> CategorySegments,
    WinScpImportDisposition Disposition,
    string Message,
    string Fingerprint,
    bool HasPassword,
    bool DecodedPassword,
    bool ProtectedPassword);
