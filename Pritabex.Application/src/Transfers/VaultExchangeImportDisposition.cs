/*
 * Classifies a vault exchange import entry as Ready, Duplicate or Invalid, with Ready as the zero
 * default.
 */
using System.Text.Json;
using Pritabex.Application.Accounts;
using Pritabex.Application.Vaults;
using Pritabex.Domain;

namespace Pritabex.Application.Transfers;

public enum VaultExchangeImportDisposition
{
    Ready,
    Duplicate,
    Invalid
}
