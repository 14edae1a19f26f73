/*
 * Classifies a LastPass import entry as Ready, Duplicate or Invalid, with Ready as the zero
 * default.
 */
namespace Pritabex.Application.Imports;

public enum LastPassImportDisposition
{
    Ready,
    Duplicate,
    Invalid
}
