/*
 * Filter and sort choices for the vault item list, whose zero defaults are All and UpdatedNewest.
 */
namespace Pritabex.Application.Vaults;

public enum VaultSecurityFilter
{
    All,
    Weak,
    Reused,
    Compromised,
    LocallyHealthy
}

public enum VaultItemSortMode
{
    UpdatedNewest,
    TitleAscending,
    TypeAscending,
    FavoritesFirst,
    MostUsed
}
