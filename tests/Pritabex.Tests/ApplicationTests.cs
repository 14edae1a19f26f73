/*
 * Checks three in-memory application rules: filtering and sorting the vault list, the license
 * expiry notice, and which Windows session and power events lock the vault at once.
 */
using Pritabex.Application.Licensing;
using Pritabex.Application.Security;
using Pritabex.Application.Vaults;
using Pritabex.Domain;

namespace Pritabex.Tests;

public class ApplicationTests
{
    /// <summary>
    /// UpdatedAt is hoursAgo hours before now, so a larger hoursAgo makes an older item.
    /// </summary>
    private static LoginItem Login(string title, string password, int hoursAgo = 0, bool favorite = false) => new()
    {
        Title = title, Username = "ana", Password = password, IsFavorite = favorite,
        UpdatedAt = DateTimeOffset.UtcNow.AddHours(-hoursAgo)
    };

    [Fact]
    public void ListQueryFiltersByTypeAndSecurityThenSorts()
    {
        var weak = Login("beta", "abc", hoursAgo: 1);
        var strong = Login("Alfa", "Jaka#Lozinka2026", hoursAgo: 5, favorite: true);
        var note = new SecureNoteItem { Title = "Bilješka", Content = "x" };
        VaultItem[] items = [weak, strong, note];
        // The note is marked weak as well, so only the type filter keeps it out of weakLogins,
        // while the security filter alone drops it from healthy.
        var weakIds = new HashSet<Guid> { weak.Id, note.Id };
        var none = new HashSet<Guid>();

        // Traced: Login plus Weak leaves beta; no type plus LocallyHealthy drops beta and the
        // note, leaving Alfa; MostUsed puts Alfa, used 3 times, ahead of the newer beta;
        // TitleAscending puts Alfa before beta.
        var weakLogins = VaultItemListQuery.Apply(items, VaultItemType.Login, VaultSecurityFilter.Weak,
            VaultItemSortMode.UpdatedNewest, weakIds, none, none, new Dictionary<Guid, long>());
        var healthy = VaultItemListQuery.Apply(items, null, VaultSecurityFilter.LocallyHealthy,
            VaultItemSortMode.TitleAscending, weakIds, none, none, new Dictionary<Guid, long>());
        var byUse = VaultItemListQuery.Apply(items, VaultItemType.Login, VaultSecurityFilter.All,
            VaultItemSortMode.MostUsed, weakIds, none, none, new Dictionary<Guid, long> { [strong.Id] = 3 });
        var byTitle = VaultItemListQuery.Apply(items, VaultItemType.Login, VaultSecurityFilter.All,
            VaultItemSortMode.TitleAscending, weakIds, none, none, new Dictionary<Guid, long>());

        Assert.Equal([weak], weakLogins);
        Assert.Equal([strong], healthy);
        Assert.Equal([strong, weak], byUse);
        Assert.Equal([strong, weak], byTitle);
    }

    /// <summary>
    /// Traced: 72 hours left gives Expiring with 3 days; an expiry one hour past gives Expired with
    /// 0; 30 days left is outside the last week and gives None.
    /// </summary>
    [Theory]
    [InlineData(72.0, LicenseExpirationNoticeKind.Expiring, 3)]
    [InlineData(-1.0, LicenseExpirationNoticeKind.Expired, 0)]
    [InlineData(24.0 * 30, LicenseExpirationNoticeKind.None, 0)]
    public void ExpiryNoticeWarnsInTheLastWeek(double hoursLeft, LicenseExpirationNoticeKind kind, int days)
    {
        // A fixed clock keeps the day count exact, since the expiry is computed from the same
        // instant that is passed to Evaluate.
        var now = new DateTimeOffset(2026, 3, 10, 9, 0, 0, TimeSpan.Zero);
        // The notice reads only the commercial expiry claim, which the cached state keeps.
        var status = new LicenseStatus(LicenseValidationState.RequiresOnlineValidation, false, null, null, null, null,
            now.AddHours(hoursLeft), true);

        var notice = LicenseExpirationNotice.Evaluate(status, now);

        Assert.Equal(kind, notice.Kind);
        Assert.Equal(days, notice.DaysRemaining);
    }

    [Fact]
    public void WorkstationLockLogoffAndSuspendLockTheVault_DisconnectAndResumeDoNot()
    {
        // The rule WindowsSessionLockService applies to WM_WTSSESSION_CHANGE and WM_POWERBROADCAST.
        static bool OnSessionChange(uint code) =>
            VaultLockPolicy.RequiresImmediateLock(WindowsWorkstationEventClassifier.ClassifySessionChange(code));
        static bool OnPowerBroadcast(uint code) =>
            VaultLockPolicy.RequiresImmediateLock(WindowsWorkstationEventClassifier.ClassifyPowerBroadcast(code));

        // Each helper chains the classifier into the lock policy, so each assertion covers both
        // steps; lock, logoff and suspend must lock, while a console disconnect and the resume
        // code must not.
        Assert.True(OnSessionChange(WindowsWorkstationEventClassifier.SessionLock));
        Assert.True(OnSessionChange(WindowsWorkstationEventClassifier.SessionLogoff));
        Assert.False(OnSessionChange(WindowsWorkstationEventClassifier.ConsoleDisconnect));
        Assert.True(OnPowerBroadcast(WindowsWorkstationEventClassifier.Suspend));
        Assert.False(OnPowerBroadcast(7)); // PBT_APMRESUMEAUTOMATIC
    }
}
