/*
 * Builds a fixed, in-memory catalog of vault item templates and the groups they are filed under.
 * Groups pairs each group id with a label, and Templates builds every entry through a few private
 * factory helpers. Those helpers fill in the item type, the group and optional extras such as a
 * website, server settings or a list of custom field templates. The group id constants tie the two
 * lists together: every template takes its group from one of them, so each template's group
 * matches an entry in Groups. PreferredGroup maps a bare item type onto the same ids, and a shared
 * palette of opaque colors supplies each template's accent.
 */
using Pritabex.Domain;

namespace Pritabex.App.Models;

/// <summary>
/// Everything here is static: both lists are built once, on first use of the class, and the same
/// instances are returned on every later access.
/// </summary>
public static class VaultItemTemplateCatalog
{
    /// <summary>
    /// Group ids used as keys. Groups, the template helpers and PreferredGroup all refer to these
    /// constants rather than to literals, so changing an id here keeps all three in step. Login's
    /// default group parameter needs a compile-time constant, which is why these are const.
    /// </summary>
    private const string LoginGroup = "login";
    private const string CardsGroup = "cards";
    private const string IdentityGroup = "identity";
    private const string FinanceGroup = "finance";
    private const string PermitsGroup = "permits";
    private const string TravelGroup = "travel";
    private const string ComputerGroup = "computer";
    private const string OtherGroup = "other";

    /// <summary>
    /// Eight groups, one per id constant, each paired with a label. Every template's group id
    /// appears here, but not every item type has a group of its own: SSH keys, API credentials and
    /// secure notes all land in the other group.
    /// </summary>
    public static IReadOnlyList<VaultItemTemplateGroup> Groups { get; } = new[]
    {
        new VaultItemTemplateGroup(LoginGroup, "Prijave"),
        new VaultItemTemplateGroup(CardsGroup, "Kartice i plaćanje"),
        new VaultItemTemplateGroup(IdentityGroup, "Identitet i dokumenti"),
        new VaultItemTemplateGroup(FinanceGroup, "Finansije"),
        new VaultItemTemplateGroup(PermitsGroup, "Dozvole"),
        new VaultItemTemplateGroup(TravelGroup, "Putovanja"),
        new VaultItemTemplateGroup(ComputerGroup, "Računalo i serveri"),
        new VaultItemTemplateGroup(OtherGroup, "Razno")
    };

    /// <summary>
    /// Thirty-seven templates, each with a distinct id. Entries are made only through the helpers
    /// below, so the item type follows from the helper used: Login always yields a Login item,
    /// Server a Server item and Custom a Custom item with field templates, while Standard takes an
    /// explicit type. Array position does not decide the group; for example ssh-key and
    /// api-credential sit among the permits but are filed under OtherGroup, and email-account sits
    /// with the computer entries because its group is overridden. The final custom entry has no
    /// fields at all.
    /// </summary>
    public static IReadOnlyList<VaultItemTemplateDefinition> Templates { get; } = new[]
    {
        Login("login-default", "Zadana prijava", null, "\uE774", Blue),
        Login("login-google", "Google", "https://accounts.google.com/", "\uE774", Cyan),
        Login("login-microsoft", "Microsoft", "https://login.live.com/", "\uE774", Blue),
        Login("login-apple", "Apple ID", "https://account.apple.com/", "\uE77B", Slate),
        Login("login-amazon", "Amazon", "https://www.amazon.com/", "\uE7BF", Amber),
        Login("login-facebook", "Facebook", "https://www.facebook.com/", "\uE774", Indigo),
        Login("login-linkedin", "LinkedIn", "https://www.linkedin.com/", "\uE774", Blue),

        Standard("payment-card", CardsGroup, "Kreditna kartica", VaultItemType.PaymentCard, "\uE8C7", Violet),
        Standard("bank-account", CardsGroup, "Bankovni račun", VaultItemType.BankAccount, "\uE825", Green),
        Custom("crypto-wallet", CardsGroup, "Novčanik za kriptovalute", "\uE7FC", Amber,
            Field("Naziv valute"), Field("Adresa novčanika"), Field("Recovery fraza", CustomFieldType.Password),
            Field("PIN", CustomFieldType.Password), Field("Napomena", CustomFieldType.MultilineText)),

        Standard("identity", IdentityGroup, "Identitet", VaultItemType.Identity, "\uE77B", Blue),
        Custom("passport", IdentityGroup, "Pasoš", "\uE8FD", Cyan,
            Field("Ime i prezime"), Field("Broj pasoša"), Field("Državljanstvo"),
            Field("Datum rođenja", CustomFieldType.Date), Field("Datum izdavanja", CustomFieldType.Date),
            Field("Datum isteka", CustomFieldType.Date), Field("Organ izdavanja"), Field("Napomena", CustomFieldType.MultilineText)),
        Custom("address", IdentityGroup, "Adresa", "\uE707", Teal,
            Field("Ime i prezime"), Field("Adresa"), Field("Grad"), Field("Poštanski broj"), Field("Država")),
        Custom("membership-card", IdentityGroup, "Članska kartica", "\uE8D7", Purple,
            Field("Organizacija"), Field("Broj člana"), Field("Datum isteka", CustomFieldType.Date), Field("Napomena", CustomFieldType.MultilineText)),

        Custom("investment", FinanceGroup, "Investicijski račun", "\uE9D2", Green,
            Field("Institucija"), Field("Broj računa"), Field("Korisničko ime", CustomFieldType.Username),
            Field("Lozinka", CustomFieldType.Password), Field("Web adresa", CustomFieldType.Url), Field("Napomena", CustomFieldType.MultilineText)),
        Custom("insurance", FinanceGroup, "Osiguranje", "\uEA18", Magenta,
            Field("Osiguravajuća kuća"), Field("Broj police"), Field("Datum početka", CustomFieldType.Date),
            Field("Datum isteka", CustomFieldType.Date), Field("Kontakt"), Field("Napomena", CustomFieldType.MultilineText)),
        Custom("loan", FinanceGroup, "Zajam ili hipoteka", "\uE8C7", Green,
            Field("Finansijska institucija"), Field("Broj ugovora"), Field("Mjesečna rata", CustomFieldType.Number),
            Field("Datum dospijeća", CustomFieldType.Date), Field("Napomena", CustomFieldType.MultilineText)),

        Standard("software-license", PermitsGroup, "Softverska licenca", VaultItemType.SoftwareLicense, "\uE8EF", Magenta),
        Standard("ssh-key", OtherGroup, "SSH ključ", VaultItemType.SshKey, "\uE192", Teal),
        Standard("api-credential", OtherGroup, "API pristupni podatak", VaultItemType.ApiCredential, "\uE8D7", Blue),
        Custom("drivers-license", PermitsGroup, "Vozačka dozvola", "\uE8D7", Magenta,
            Field("Ime i prezime"), Field("Broj dozvole"), Field("Kategorije"),
            Field("Datum rođenja", CustomFieldType.Date), Field("Datum izdavanja", CustomFieldType.Date),
            Field("Datum isteka", CustomFieldType.Date), Field("Organ izdavanja"), Field("Napomena", CustomFieldType.MultilineText)),
        Custom("external-permit", PermitsGroup, "Vanjska dozvola", "\uE8D7", Green,
            Field("Naziv dozvole"), Field("Broj dozvole"), Field("Izdavatelj"),
            Field("Datum izdavanja", CustomFieldType.Date), Field("Datum isteka", CustomFieldType.Date)),
        Custom("vehicle-registration", PermitsGroup, "Registracija vozila", "\uE804", Orange,
            Field("Vozilo"), Field("Registracijska oznaka"), Field("Broj šasije"), Field("Broj dokumenta"),
            Field("Datum isteka", CustomFieldType.Date), Field("Napomena", CustomFieldType.MultilineText)),

        Custom("flight", TravelGroup, "Detalji leta", "\uE709", Orange,
            Field("Aviokompanija"), Field("Broj leta"), Field("Rezervacijski kod", CustomFieldType.Password),
            Field("Polazak"), Field("Odredište"), Field("Datum polaska", CustomFieldType.Date), Field("Sjedište")),
        Custom("travel-visa", TravelGroup, "Putnička viza", "\uE8FD", Cyan,
            Field("Država"), Field("Broj vize"), Field("Vrsta vize"),
            Field("Datum izdavanja", CustomFieldType.Date), Field("Datum isteka", CustomFieldType.Date), Field("Napomena", CustomFieldType.MultilineText)),
        Custom("hotel", TravelGroup, "Rezervacija hotela", "\uE80F", Purple,
            Field("Hotel"), Field("Broj rezervacije", CustomFieldType.Password), Field("Adresa"),
            Field("Datum prijave", CustomFieldType.Date), Field("Datum odjave", CustomFieldType.Date), Field("Web adresa", CustomFieldType.Url)),
        Custom("frequent-traveler", TravelGroup, "Česti putnik", "\uE709", Blue,
            Field("Program"), Field("Broj člana"), Field("Korisničko ime", CustomFieldType.Username),
            Field("Lozinka", CustomFieldType.Password), Field("Napomena", CustomFieldType.MultilineText)),

        Server("server", "Server", null, null, Teal),
        Server("ftp-account", "FTP račun", "FTP", 21, Blue),
        Custom("database", ComputerGroup, "Baza podataka", "\uE8F1", Orange,
            Field("Host"), Field("Port", CustomFieldType.Number), Field("Naziv baze"),
            Field("Korisničko ime", CustomFieldType.Username), Field("Lozinka", CustomFieldType.Password), Field("Napomena", CustomFieldType.MultilineText)),
        Custom("wifi-router", ComputerGroup, "Bežični ruter", "\uE701", Green,
            Field("Naziv mreže"), Field("Adresa rutera", CustomFieldType.Url, "http://192.168.1.1"),
            Field("Korisničko ime", CustomFieldType.Username), Field("Administratorska lozinka", CustomFieldType.Password),
            Field("Wi-Fi lozinka", CustomFieldType.Password), Field("Napomena", CustomFieldType.MultilineText)),
        Login("email-account", "E-mail račun", null, "\uE715", Blue, group: ComputerGroup),
        Custom("hosting", ComputerGroup, "Hosting račun", "\uE753", Blue,
            Field("Web adresa", CustomFieldType.Url), Field("Korisničko ime", CustomFieldType.Username),
            Field("Lozinka", CustomFieldType.Password), Field("Server ili IP"), Field("Broj klijenta"),
            Field("Napomena", CustomFieldType.MultilineText)),

        Standard("secure-note", OtherGroup, "Sigurna bilješka", VaultItemType.SecureNote, "\uE70B", Amber),
        Custom("emergency", OtherGroup, "Kontakt za hitne slučajeve", "\uE717", Orange,
            Field("Ime i prezime"), Field("Odnos"), Field("Telefon"), Field("E-mail", CustomFieldType.Email), Field("Napomena", CustomFieldType.MultilineText)),
        Custom("property", OtherGroup, "Informacije o nekretnini", "\uE80F", Purple,
            Field("Adresa"), Field("Vlasnik"), Field("Broj dokumenta"), Field("Kontakt"), Field("Napomena", CustomFieldType.MultilineText)),
        Custom("custom", OtherGroup, "Prilagođena stavka", "\uE8FD", Slate)
    };

    /// <summary>
    /// Maps an item type to a group id by type alone, not by any template. Login gives LoginGroup
    /// even though the email-account template, also of Login type, is filed under ComputerGroup.
    /// PaymentCard and BankAccount share CardsGroup, and every type not listed, such as SshKey,
    /// ApiCredential, SecureNote or Custom, falls through to OtherGroup, so any new enum member
    /// also lands there until it is added.
    /// </summary>
    public static string PreferredGroup(VaultItemType type) => type switch
    {
        VaultItemType.Login => LoginGroup,
        VaultItemType.PaymentCard => CardsGroup,
        VaultItemType.BankAccount => CardsGroup,
        VaultItemType.Identity => IdentityGroup,
        VaultItemType.SoftwareLicense => PermitsGroup,
        VaultItemType.Server => ComputerGroup,
        _ => OtherGroup
    };

    /// <summary>
    /// Builds a Login template whose name is also passed as the record's seventh positional
    /// argument. The website may be null, as for login-default. The group defaults to LoginGroup,
    /// and only email-account passes another value.
    /// </summary>
    private static VaultItemTemplateDefinition Login(
        string id,
        string name,
        string? website,
        string glyph,
        Windows.UI.Color color,
        string group = LoginGroup) => new(
            id,
            group,
            name,
            VaultItemType.Login,
            glyph,
            color,
            name,
            Website: website);

    /// <summary>
    /// Builds a Server template in ComputerGroup, using one shared glyph for every server entry.
    /// Protocol and port are nullable, so the generic server template leaves both unset while
    /// ftp-account supplies both.
    /// </summary>
    private static VaultItemTemplateDefinition Server(
        string id,
        string name,
        string? protocol,
        int? port,
        Windows.UI.Color color) => new(
            id,
            ComputerGroup,
            name,
            VaultItemType.Server,
            "\uE950",
            color,
            name,
            ServerProtocol: protocol,
            ServerPort: port);

    /// <summary>
    /// Builds a template for a built-in item type that needs no extras. The caller picks the type,
    /// so nothing here checks it against the group.
    /// </summary>
    private static VaultItemTemplateDefinition Standard(
        string id,
        string group,
        string name,
        VaultItemType type,
        string glyph,
        Windows.UI.Color color) => new(id, group, name, type, glyph, color, name);

    /// <summary>
    /// Builds a Custom item template. The params array becomes FieldTemplates in argument order,
    /// and a call with no fields, like the custom entry, passes an empty array rather than null.
    /// </summary>
    private static VaultItemTemplateDefinition Custom(
        string id,
        string group,
        string name,
        string glyph,
        Windows.UI.Color color,
        params VaultItemTemplateField[] fields) => new(
            id,
            group,
            name,
            VaultItemType.Custom,
            glyph,
            color,
            name,
            FieldTemplates: fields);

    /// <summary>
    /// Builds one field template, defaulting to a plain text field with an empty value. The router
    /// address on wifi-router is the only field here given a preset value.
    /// </summary>
    private static VaultItemTemplateField Field(
        string label,
        CustomFieldType type = CustomFieldType.Text,
        string value = "") => new(label, type, value);

    /// <summary>
    /// Opaque accent colors built with FromArgb and alpha 255. They are expression-bodied
    /// properties, not fields, so a new Color is built on each read and Templates can use them even
    /// though they are declared after it. Static fields declared later would still hold their
    /// default values when the initializer for Templates ran.
    /// </summary>
    private static Windows.UI.Color Blue => Windows.UI.Color.FromArgb(255, 79, 140, 255);
    private static Windows.UI.Color Cyan => Windows.UI.Color.FromArgb(255, 19, 182, 212);
    private static Windows.UI.Color Teal => Windows.UI.Color.FromArgb(255, 39, 200, 168);
    private static Windows.UI.Color Green => Windows.UI.Color.FromArgb(255, 85, 194, 113);
    private static Windows.UI.Color Amber => Windows.UI.Color.FromArgb(255, 240, 168, 51);
    private static Windows.UI.Color Orange => Windows.UI.Color.FromArgb(255, 255, 120, 66);
    private static Windows.UI.Color Magenta => Windows.UI.Color.FromArgb(255, 236, 76, 136);
    private static Windows.UI.Color Violet => Windows.UI.Color.FromArgb(255, 157, 92, 238);
    private static Windows.UI.Color Purple => Windows.UI.Color.FromArgb(255, 178, 82, 208);
    private static Windows.UI.Color Indigo => Windows.UI.Color.FromArgb(255, 101, 119, 216);
    private static Windows.UI.Color Slate => Windows.UI.Color.FromArgb(255, 142, 154, 171);
}
