using CsvHelper;
using CsvHelper.Configuration;
using Pritabex.Application.Accounts;
using Pritabex.Application.Branding;
using Pritabex.Application.Vaults;
using Pritabex.Domain;

namespace Pritabex.Application.Imports;

/// <summary>
/// Ready is the first member, so a default disposition reads as Ready.
/// </summary>
public enum LastPassImportDisposition
{
    Ready,
    Duplicate,
    Invalid
}
