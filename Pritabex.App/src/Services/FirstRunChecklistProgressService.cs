/*
 * Loads an account's first-run checklist state, applies the caller's update function and saves the
 * result, returning false instead of throwing when the store raises an IO or access error.
 */
using Pritabex.Application.Onboarding;

namespace Pritabex.App.Services;

internal static class FirstRunChecklistProgressService
{
    public static async Task<bool> TryUpdateAsync(
        Guid accountId,
        Func<FirstRunChecklistState, FirstRunChecklistState> update)
    {
        ArgumentNullException.ThrowIfNull(update);
        try
        {
            var store = AppServices.Current.FirstRunChecklistStore;
            var current = await store.LoadAsync(accountId);
            await store.SaveAsync(accountId, update(current));
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
