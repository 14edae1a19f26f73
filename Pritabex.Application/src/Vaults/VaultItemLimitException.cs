/*
 * Exceptions for free-plan item limits. Both derive from InvalidOperationException, so handlers
 * for that type also catch them, and they expose the numbers as properties besides the message.
 */
namespace Pritabex.Application.Vaults;

public sealed class VaultItemLimitExceededException : InvalidOperationException
{
    public VaultItemLimitExceededException(int limit, int currentCount, int requestedCount)
        : base($"Besplatna verzija može imati najviše {limit} aktivnih stavki. Trenutno imate {currentCount}; pokušali ste dodati {requestedCount}. Aktivirajte PRITABEX Pro ili premjestite nepotrebne stavke u kantu.")
    {
        // The values are stored as given, without range checks.
        Limit = limit;
        CurrentCount = currentCount;
        RequestedCount = requestedCount;
    }

    public int Limit { get; }
    public int CurrentCount { get; }
    public int RequestedCount { get; }
}

public sealed class VaultItemLockedByPlanException : InvalidOperationException
{
    public VaultItemLockedByPlanException(int limit)
        : base($"Ova stavka je zaključana u besplatnoj verziji. Dostupno je prvih {limit} stavki; aktivirajte PRITABEX Pro za pristup svim postojećim stavkama.")
    {
        Limit = limit;
    }

    public int Limit { get; }
}
