using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace Pritabex.App;

// Item layouts of the security report and of the vault sorting lists.
public sealed partial class MainPage : Page
{
    /// <summary>
    /// XamlReader.Load rejects markup whose root lacks the default presentation namespace. The x
    /// namespace is declared as well so template bodies can use x: attributes.
    /// </summary>
    private const string TemplateNamespaces =
        "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
        "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"";

    /// <summary>
    /// Parses the body at run time, so a typo in a template surfaces as a XamlParseException on the
    /// first call instead of a build error. The body must be one root element. Each call parses
    /// again and returns a new DataTemplate. Every body binds with Mode=OneTime, so a row reads its
    /// item once; changing a property such as IsVisibleInSidebar afterwards does not refresh the
    /// row unless the item is replaced.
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
    <ToggleSwitch Grid.Column=""2"" IsOn=""{Binding IsVisibleInSidebar, Mode=OneTime}"" Tag=""{Binding Bucket, Mode=OneTime}"" />
    <Button Grid.Column=""3"" Tag=""{Binding Bucket, Mode=OneTime}"" />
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
    <Button Grid.Column=""2"" Tag=""{Binding Category, Mode=OneTime}"" />
  </Grid>
</Border>");

    // Server category group: a grid of entries and two text lines.
    internal static DataTemplate CreateServerCategoryGroupTemplate() => LoadItemTemplate(@"
<StackPanel>
  <GridView />
  <TextBlock />
  <TextBlock />
</StackPanel>");
}
