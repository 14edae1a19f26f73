using System.Runtime.InteropServices;

namespace WinRT.Pritabex_AppVtableClasses;

/// <summary>
/// The COM interfaces the item-template binding classes (VaultCardBindings, VaultRowBindings) expose to XAML, so a
/// DataTemplate can hold them as its extension instance.
/// </summary>
internal sealed class MainPageTemplateBindingsWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
{
    public ComWrappers.ComInterfaceEntry[] GetExposedInterfaces() =>
    [
        new ComWrappers.ComInterfaceEntry
        {
            IID = global::ABI.Microsoft.UI.Xaml.IDataTemplateExtensionMethods.IID,
            Vtable = global::ABI.Microsoft.UI.Xaml.IDataTemplateExtensionMethods.AbiToProjectionVftablePtr
        },
        new ComWrappers.ComInterfaceEntry
        {
            IID = global::ABI.Microsoft.UI.Xaml.Markup.IDataTemplateComponentMethods.IID,
            Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IDataTemplateComponentMethods.AbiToProjectionVftablePtr
        },
        new ComWrappers.ComInterfaceEntry
        {
            IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
            Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
        },
    ];
}
