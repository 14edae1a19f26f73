/*
 * Immutable display records: a named group of vault previews, and a login paired with its preview
 * and label.
 */
using Pritabex.Domain;

namespace Pritabex.App.ViewModels;
public sealed record ServerCategoryGroup(
    string Name,
    string ItemCountLabel,
    IReadOnlyList<VaultPreviewItem> Items);
public sealed record FrequentLoginPreview(
    LoginItem Item,
    VaultPreviewItem Preview,
    string UsageLabel);
