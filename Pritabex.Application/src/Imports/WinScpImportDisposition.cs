/*
 * A public import outcome that adds Update, plus a password decode result visible only inside this
 * assembly.
 */
namespace Pritabex.Application.Imports;

public enum WinScpImportDisposition
{
    Ready,
    Update,
    Duplicate,
    Invalid
}

internal enum WinScpPasswordDecodeStatus
{
    Success,
    MasterPasswordProtected,
    Invalid
}
