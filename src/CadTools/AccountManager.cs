/*
 * Reads and writes an account record as indented JSON in a folder under the user's roaming
 * application data. Any missing, unreadable or null file falls back to a new record. Every save,
 * including the one Logout makes, ends by calling RefreshRibbonAccount, so the ribbon text follows
 * whatever is stored. RefreshRibbonAccount chooses a display name and shortens it. It passes the
 * name to the ribbon builder service, then walks the live ribbon by reflection, finding types and
 * properties by resource-string names, and writes the text into the first matching item. Failures
 * in these paths are swallowed.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text.Json;
using TORRINOR;

namespace CadTools;

public static class AccountManager
{
    /// <summary>
    /// SaveAccount creates this folder on demand, so a first save works on a fresh profile.
    /// </summary>
    private static readonly string accountFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Resources.ResourceStrings.FW());
    /// <summary>
    /// A missing file is a normal state; LoadAccount treats it as a new, default record.
    /// </summary>
    private static readonly string accountFile = Path.Combine(accountFolder, Resources.ResourceStrings.jS());
    /// <summary>
    /// Shared by reads and writes: writes are indented, and reads match property names whatever
    /// their casing.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public static DatosCuentaCw LoadAccount()
    {
        // Never throws and never returns null: a missing file, bad JSON or an I/O error all end in
        // a new DatosCuentaCw, so callers cannot tell a corrupt file from an absent one.
        try
        {
            if (File.Exists(accountFile))
            {
                DatosCuentaCw? account = JsonSerializer.Deserialize<DatosCuentaCw>(File.ReadAllText(accountFile), jsonOptions);
                // Deserialize returns null when the file holds the JSON literal null; that case
                // falls through to the default record.
                if (account != null)
                    return account;
            }
        }
        catch
        {
        }

        return new DatosCuentaCw();
    }

    public static void SaveAccount(DatosCuentaCw account)
    {
        // Write errors are ignored, yet the ribbon refresh below still runs and rereads the file,
        // so after a failed write it shows the old stored state.
        try
        {
            // CreateDirectory does nothing when the folder already exists, so calling it on every
            // save is harmless.
            Directory.CreateDirectory(accountFolder);
            File.WriteAllText(accountFile, JsonSerializer.Serialize(account, jsonOptions));
        }
        catch
        {
        }

        RefreshRibbonAccount();
    }

    public static void Logout()
    {
        // Read-modify-write: loading first keeps every other stored field; only the login flag and
        // user name change before saving.
        DatosCuentaCw account = LoadAccount();
        account.EstaLogueado = false;
        // Al cerrar sesión, desvincular la cuenta quitando el usuario.
        account.NombreUsuario = Resources.ResourceStrings.C();
        SaveAccount(account);
    }

    // ---------------------------------------------------------------
    // Actualización en tiempo real del nombre de cuenta BELROREN en el ribbon
    // ---------------------------------------------------------------

    /// <summary>
    /// Actualiza el texto de los botones de cuenta en la cinta: primero mediante el
    /// servicio de la cinta y después recorriendo la cinta por reflexión.
    /// </summary>
    public static void RefreshRibbonAccount()
    {
        try
        {
            // Both sources are read fresh on each call with no caching, so the result reflects the
            // last save.
            App.OptionsRecord cuenta = App.LicenseManager.LoadLicenseState();
            DatosCuentaCw account = LoadAccount();

            // Precedence: an enabled license record with non-blank notes wins, so notes of "  Team
            // A  " give "Team A". Otherwise a logged-in account with a non-blank user name gives
            // that trimmed name. Otherwise the C resource string is used.
            string accountName = cuenta.GetIsEnabled() && !string.IsNullOrWhiteSpace(cuenta.GetNotes())
                ? cuenta.GetNotes().Trim()
                : account.EstaLogueado && !string.IsNullOrWhiteSpace(account.NombreUsuario)
                    ? account.NombreUsuario.Trim()
                    : Resources.ResourceStrings.C();

            // Nombre corto para botones
            string shortName = !string.IsNullOrWhiteSpace(accountName) ? ShortenName(accountName) : Resources.ResourceStrings.jJ();

            // The service update runs first; the reflection walk below runs afterwards in every
            // case.
            CylavelRibbonBuilderService.ActualizarTextoCuenta(shortName);

            Type ribbonType = null;
            // Only already-loaded assemblies are searched; the first one that has the type wins,
            // and if none has it the method returns quietly.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                ribbonType = assembly.GetType(Resources.ResourceStrings.jj(), false);
                if (ribbonType != null)
                    break;
            }

            if (ribbonType == null)
                return;

            // Reads a public static property with a null target; a null result means there is no
            // ribbon object to walk yet.
            object ribbon = ribbonType.GetProperty(Resources.ResourceStrings.jK(), BindingFlags.Static | BindingFlags.Public)?.GetValue(null);
            if (ribbon == null)
                return;

            IEnumerable tabs = ribbon.GetType().GetProperty(Resources.ResourceStrings.jk())?.GetValue(ribbon) as IEnumerable;
            if (tabs == null)
                return;

            foreach (object tab in tabs)
            {
                if (tab == null)
                    continue;

                string tabTitle = tab.GetType().GetProperty(Resources.ResourceStrings.jL())?.GetValue(tab)?.ToString() ?? Resources.ResourceStrings.C();
                string tabId = tab.GetType().GetProperty(Resources.ResourceStrings.jl())?.GetValue(tab)?.ToString() ?? Resources.ResourceStrings.C();
                // Only tabs whose title or id contains the given substrings, ignoring case, are
                // searched; all other tabs are skipped.
                if (!App.StringExtensions.ContainsWithComparison(tabTitle, Resources.ResourceStrings.jM(), StringComparison.OrdinalIgnoreCase)
                    && !App.StringExtensions.ContainsWithComparison(tabId, Resources.ResourceStrings.jm(), StringComparison.OrdinalIgnoreCase))
                    continue;

                IEnumerable panels = tab.GetType().GetProperty(Resources.ResourceStrings.jN())?.GetValue(tab) as IEnumerable;
                if (panels == null)
                    continue;

                foreach (object panel in panels)
                {
                    if (panel == null)
                        continue;

                    // Each panel's item list is reached through its source object; a null at
                    // either step skips that panel.
                    object source = panel.GetType().GetProperty(Resources.ResourceStrings.jn())?.GetValue(panel);
                    if (source == null)
                        continue;

                    IEnumerable items = source.GetType().GetProperty(Resources.ResourceStrings.jO())?.GetValue(source) as IEnumerable;
                    // The whole walk stops after the first item is written, so a call changes at
                    // most one button through this path.
                    if (items != null && UpdateAccountItems(items, shortName))
                        return;
                }
            }
        }
        catch
        {
            // Silencioso: no bloquear el flujo si la actualización falla.
        }
    }

    /// <summary>
    /// Depth-first search that returns true once one item's text is written, which unwinds every
    /// recursion level. An item matches on either of two substrings in its id, or on one substring
    /// in each of two other keys. A matching item without a writable text property is still
    /// searched through its children.
    /// </summary>
    private static bool UpdateAccountItems(IEnumerable items, string text)
    {
        foreach (object item in items)
        {
            if (item == null)
                continue;

            Type itemType = item.GetType();
            string id = itemType.GetProperty(Resources.ResourceStrings.jl())?.GetValue(item)?.ToString() ?? Resources.ResourceStrings.C();
            string secondKey = itemType.GetProperty(Resources.ResourceStrings.jo())?.GetValue(item)?.ToString() ?? Resources.ResourceStrings.C();
            string thirdKey = itemType.GetProperty(Resources.ResourceStrings.jP())?.GetValue(item)?.ToString() ?? Resources.ResourceStrings.C();

            if (App.StringExtensions.ContainsWithComparison(id, Resources.ResourceStrings.jp(), StringComparison.OrdinalIgnoreCase)
                || App.StringExtensions.ContainsWithComparison(id, Resources.ResourceStrings.jQ(), StringComparison.OrdinalIgnoreCase)
                || App.StringExtensions.ContainsWithComparison(secondKey, Resources.ResourceStrings.jq(), StringComparison.OrdinalIgnoreCase)
                || App.StringExtensions.ContainsWithComparison(thirdKey, Resources.ResourceStrings.jQ(), StringComparison.OrdinalIgnoreCase))
            {
                PropertyInfo textProperty = itemType.GetProperty(Resources.ResourceStrings.jR());
                if (textProperty != null && textProperty.CanWrite)
                {
                    textProperty.SetValue(item, text);
                    return true;
                }
            }

            // Children are read through the same property name used for panel items, so nested
            // items at any depth are reached.
            IEnumerable children = itemType.GetProperty(Resources.ResourceStrings.jO())?.GetValue(item) as IEnumerable;
            if (children != null && UpdateAccountItems(children, text))
                return true;
        }

        return false;
    }

    private static string ShortenName(string name)
    {
        // Names of 18 characters or fewer are returned unchanged.
        if (name.Length <= 18) return name;
        // Splitting drops empty entries, so repeated spaces do not produce blank words.
        string[] words = App.StringExtensions.SplitOn(name, ' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length >= 2)
        {
            // The first two words, joined by a resource separator, are kept only if the result is
            // at most 20 characters.
            string joined = words[0] + Resources.ResourceStrings.BF() + words[1];
            return joined.Length <= 20 ? joined : name.Substring(0, 17) + Resources.ResourceStrings.jr();
        }
        // A single word over 18 characters, for example 25 letters, becomes its first 17
        // characters plus the jr resource suffix.
        return name.Substring(0, 17) + Resources.ResourceStrings.jr();
    }
}
