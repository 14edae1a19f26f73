/*
 * Builds the item templates for the page's lists at runtime: each Create method hands a XAML body
 * string to LoadItemTemplate, which wraps it in a DataTemplate root and parses it with XamlReader.
 * Every call parses the markup again and returns a new template; nothing is cached here. The
 * security, bucket, category and device templates use OneTime bindings, so a row shows the values
 * its item had when it was bound and does not follow later property changes. Several templates
 * bind a button's or switch's Tag to the row's model object, so the element itself carries the
 * Bucket, Category or Device it acts on.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace Pritabex.App;

// Item layouts of the security report and of the vault sorting lists.
public sealed partial class MainPage : Page
{
    /// <summary>
    /// XamlReader.Load parses each string on its own, outside any page context, so the root element
    /// must declare the namespaces. The default namespace resolves the WinUI element names. The x
    /// prefix is needed for the x:Name attributes used throughout the bodies, such as EditButton
    /// and VisibilitySwitch. A body that uses another prefix, for example a custom control
    /// namespace, would also need that prefix declared here before it could parse.
    /// </summary>
    private const string TemplateNamespaces =
        "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
        "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"";

    /// <summary>
    /// Builds the full markup by string concatenation: a body of "&lt;Border /&gt;" becomes
    /// "&lt;DataTemplate xmlns=... xmlns:x=...&gt;&lt;Border /&gt;&lt;/DataTemplate&gt;". The cast
    /// holds because the root element is always DataTemplate. Malformed markup in a body makes
    /// XamlReader.Load throw, and that exception is not caught here. Bindings and ThemeResource
    /// references in a body are not evaluated at this point; they are only evaluated when the
    /// template is instantiated for a row.
    /// </summary>
    private static DataTemplate LoadItemTemplate(string body) =>
        (DataTemplate)XamlReader.Load("<DataTemplate " + TemplateNamespaces + ">" + body + "</DataTemplate>");

    // Row of a security finding: item title, field and issue.
    internal static DataTemplate CreateSecurityFindingTemplate() => LoadItemTemplate(@"
<Border AutomationProperties.Name=""{Binding ItemTitle, Mode=OneTime}"">
  <StackPanel>
    <TextBlock Text=""{Binding ItemTitle, Mode=OneTime}"" />
    <TextBlock Text=""{Binding FieldLabel, Mode=OneTime}"" />
    <TextBlock Text=""{Binding IssueLabel, Mode=OneTime}"" />
  </StackPanel>
</Border>");

    // Row of a compromised password: item title, field and how often it occurs.
    internal static DataTemplate CreateCompromisedPasswordTemplate() => LoadItemTemplate(@"
<Border>
  <StackPanel>
    <TextBlock Text=""{Binding ItemTitle, Mode=OneTime}"" />
    <TextBlock Text=""{Binding FieldLabel, Mode=OneTime}"" />
    <TextBlock Text=""{Binding OccurrencesLabel, Mode=OneTime}"" />
  </StackPanel>
</Border>");

    // Sidebar bucket: icon, name, summary, visibility switch and an action button tagged with the bucket.
    // The switch's Tag is bound before IsOn, so a reused row's Toggled sees its new bucket.
    internal static DataTemplate CreateBucketPreviewTemplate() => LoadItemTemplate(@"
<Border>
  <Grid ColumnSpacing=""12"">
    <Grid.ColumnDefinitions>
      <ColumnDefinition Width=""Auto"" />
      <ColumnDefinition Width=""*"" />
      <ColumnDefinition Width=""Auto"" />
      <ColumnDefinition Width=""Auto"" />
    </Grid.ColumnDefinitions>
    <Border Background=""{Binding IconBackground, Mode=OneTime}"">
      <FontIcon Foreground=""{Binding IconForeground, Mode=OneTime}"" Glyph=""{Binding IconGlyph, Mode=OneTime}"" />
    </Border>
    <StackPanel Grid.Column=""1"">
      <TextBlock Text=""{Binding Name, Mode=OneTime}"" />
      <TextBlock Text=""{Binding Summary, Mode=OneTime}"" />
    </StackPanel>
    <ToggleSwitch x:Name=""VisibilitySwitch"" Grid.Column=""2"" Tag=""{Binding Bucket, Mode=OneTime}"" IsOn=""{Binding IsVisibleInSidebar, Mode=OneTime}"" />
    <Button x:Name=""EditButton"" Grid.Column=""3"" Tag=""{Binding Bucket, Mode=OneTime}"" />
  </Grid>
</Border>");

    // Vault category: icon, name, parent, item count, colour and an action button tagged with the category.
    internal static DataTemplate CreateCategoryPreviewTemplate() => LoadItemTemplate(@"
<Border>
  <Grid ColumnSpacing=""12"">
    <Grid.ColumnDefinitions>
      <ColumnDefinition Width=""Auto"" />
      <ColumnDefinition Width=""*"" />
      <ColumnDefinition Width=""Auto"" />
    </Grid.ColumnDefinitions>
    <Border Background=""{Binding IconBackground, Mode=OneTime}"">
      <FontIcon Foreground=""{Binding IconForeground, Mode=OneTime}"" Glyph=""{Binding IconGlyph, Mode=OneTime}"" />
    </Border>
    <StackPanel Grid.Column=""1"">
      <TextBlock Text=""{Binding Name, Mode=OneTime}"" />
      <TextBlock Text=""{Binding ParentLabel, Mode=OneTime}"" />
      <TextBlock Text=""{Binding ItemCountLabel, Mode=OneTime}"" />
      <TextBlock Text=""{Binding Color, Mode=OneTime}"" />
    </StackPanel>
    <Button x:Name=""EditButton"" Grid.Column=""2"" Tag=""{Binding Category, Mode=OneTime}"" />
  </Grid>
</Border>");

    // Server category group: a grid of entries and two text lines.
    internal static DataTemplate CreateServerCategoryGroupTemplate() => LoadItemTemplate(@"
<StackPanel>
  <GridView />
  <TextBlock />
  <TextBlock />
</StackPanel>");

    // The templates below have no bindings of their own: VaultCardBindings, VaultRowBindings and
    // FrequentLoginBindings fill the named elements, connected when a list realizes a row.

    // Vault card (VaultCardBindings): icon, title, subtitle, type and date, favourite and lock marks, edit button.
    internal static DataTemplate CreateVaultCardTemplate() => LoadItemTemplate(@"
<Border Width=""300"" Padding=""14"" CornerRadius=""8"" BorderThickness=""1""
        Background=""{ThemeResource CardBackgroundFillColorDefaultBrush}"" BorderBrush=""{ThemeResource CardStrokeColorDefaultBrush}"">
  <Grid ColumnSpacing=""12"">
    <Grid.ColumnDefinitions>
      <ColumnDefinition Width=""Auto"" />
      <ColumnDefinition Width=""*"" />
      <ColumnDefinition Width=""Auto"" />
    </Grid.ColumnDefinitions>
    <Grid Width=""40"" Height=""40"">
      <Border x:Name=""IconBorder"" CornerRadius=""8""><FontIcon x:Name=""TypeIcon"" FontSize=""18"" /></Border>
      <Border x:Name=""SiteIconBorder"" CornerRadius=""8""><Image x:Name=""SiteIconImage"" Width=""40"" Height=""40"" /></Border>
    </Grid>
    <StackPanel Grid.Column=""1"" Spacing=""2"">
      <TextBlock x:Name=""TitleText"" Style=""{ThemeResource BodyStrongTextBlockStyle}"" TextTrimming=""CharacterEllipsis"" />
      <TextBlock x:Name=""SubtitleText"" Style=""{ThemeResource CaptionTextBlockStyle}"" TextTrimming=""CharacterEllipsis"" />
      <StackPanel Orientation=""Horizontal"" Spacing=""8"">
        <TextBlock x:Name=""TypeText"" Style=""{ThemeResource CaptionTextBlockStyle}"" />
        <TextBlock x:Name=""UpdatedText"" Style=""{ThemeResource CaptionTextBlockStyle}"" />
      </StackPanel>
    </StackPanel>
    <StackPanel Grid.Column=""2"" Spacing=""4"">
      <FontIcon x:Name=""FavoriteIcon"" Glyph=""&#xE735;"" FontSize=""14"" />
      <FontIcon x:Name=""LockedIcon"" Glyph=""&#xE72E;"" FontSize=""14"" />
      <Button x:Name=""EditButton"" Padding=""6""><FontIcon Glyph=""&#xE70F;"" FontSize=""14"" /></Button>
    </StackPanel>
  </Grid>
</Border>");

    // Compact vault row (VaultRowBindings): the card's values on one line, with the tags.
    internal static DataTemplate CreateVaultRowTemplate() => LoadItemTemplate(@"
<Border Padding=""8,6"">
  <Grid ColumnSpacing=""12"">
    <Grid.ColumnDefinitions>
      <ColumnDefinition Width=""Auto"" />
      <ColumnDefinition Width=""2*"" />
      <ColumnDefinition Width=""*"" />
      <ColumnDefinition Width=""*"" />
      <ColumnDefinition Width=""Auto"" />
      <ColumnDefinition Width=""Auto"" />
      <ColumnDefinition Width=""Auto"" />
    </Grid.ColumnDefinitions>
    <Grid Width=""32"" Height=""32"">
      <Border x:Name=""IconBorder"" CornerRadius=""6""><FontIcon x:Name=""TypeIcon"" FontSize=""16"" /></Border>
      <Border x:Name=""SiteIconBorder"" CornerRadius=""6""><Image x:Name=""SiteIconImage"" Width=""32"" Height=""32"" /></Border>
    </Grid>
    <StackPanel Grid.Column=""1"">
      <TextBlock x:Name=""TitleText"" Style=""{ThemeResource BodyStrongTextBlockStyle}"" TextTrimming=""CharacterEllipsis"" />
      <TextBlock x:Name=""SubtitleText"" Style=""{ThemeResource CaptionTextBlockStyle}"" TextTrimming=""CharacterEllipsis"" />
    </StackPanel>
    <TextBlock x:Name=""TypeText"" Grid.Column=""2"" VerticalAlignment=""Center"" Style=""{ThemeResource CaptionTextBlockStyle}"" />
    <TextBlock x:Name=""TagsText"" Grid.Column=""3"" VerticalAlignment=""Center"" Style=""{ThemeResource CaptionTextBlockStyle}"" TextTrimming=""CharacterEllipsis"" />
    <TextBlock x:Name=""UpdatedText"" Grid.Column=""4"" VerticalAlignment=""Center"" Style=""{ThemeResource CaptionTextBlockStyle}"" />
    <StackPanel Grid.Column=""5"" Orientation=""Horizontal"" Spacing=""4"" VerticalAlignment=""Center"">
      <FontIcon x:Name=""FavoriteIcon"" Glyph=""&#xE735;"" FontSize=""14"" />
      <FontIcon x:Name=""LockedIcon"" Glyph=""&#xE72E;"" FontSize=""14"" />
    </StackPanel>
    <Button x:Name=""EditButton"" Grid.Column=""6"" Padding=""6""><FontIcon Glyph=""&#xE70F;"" FontSize=""14"" /></Button>
  </Grid>
</Border>");

    // Frequent login (FrequentLoginBindings): the whole row is a button that opens the login.
    internal static DataTemplate CreateFrequentLoginTemplate() => LoadItemTemplate(@"
<Button HorizontalAlignment=""Stretch"" HorizontalContentAlignment=""Stretch"" Padding=""10"">
  <Grid ColumnSpacing=""12"">
    <Grid.ColumnDefinitions>
      <ColumnDefinition Width=""Auto"" />
      <ColumnDefinition Width=""*"" />
      <ColumnDefinition Width=""Auto"" />
    </Grid.ColumnDefinitions>
    <Grid Width=""32"" Height=""32"">
      <Border x:Name=""IconBorder"" CornerRadius=""6""><FontIcon x:Name=""TypeIcon"" FontSize=""16"" /></Border>
      <Border x:Name=""SiteIconBorder"" CornerRadius=""6""><Image x:Name=""SiteIconImage"" Width=""32"" Height=""32"" /></Border>
    </Grid>
    <StackPanel Grid.Column=""1"">
      <TextBlock x:Name=""TitleText"" Style=""{ThemeResource BodyStrongTextBlockStyle}"" TextTrimming=""CharacterEllipsis"" />
      <TextBlock x:Name=""SubtitleText"" Style=""{ThemeResource CaptionTextBlockStyle}"" TextTrimming=""CharacterEllipsis"" />
    </StackPanel>
    <TextBlock x:Name=""UsageText"" Grid.Column=""2"" VerticalAlignment=""Center"" Style=""{ThemeResource CaptionTextBlockStyle}"" />
  </Grid>
</Button>");

    // Paired device: name, platform, last contact and a revoke button tagged with the device.
    internal static DataTemplate CreatePairedDeviceTemplate() => LoadItemTemplate(@"
<Grid ColumnSpacing=""12"" Padding=""0,6"">
  <Grid.ColumnDefinitions>
    <ColumnDefinition Width=""*"" />
    <ColumnDefinition Width=""Auto"" />
  </Grid.ColumnDefinitions>
  <StackPanel>
    <TextBlock Text=""{Binding Name, Mode=OneTime}"" Style=""{ThemeResource BodyStrongTextBlockStyle}"" />
    <TextBlock Text=""{Binding Platform, Mode=OneTime}"" Style=""{ThemeResource CaptionTextBlockStyle}"" />
    <TextBlock Text=""{Binding LastSeenLabel, Mode=OneTime}"" Style=""{ThemeResource CaptionTextBlockStyle}"" />
  </StackPanel>
  <Button x:Name=""RevokeButton"" Grid.Column=""1"" VerticalAlignment=""Center"" Tag=""{Binding Device, Mode=OneTime}"" />
</Grid>");
}
