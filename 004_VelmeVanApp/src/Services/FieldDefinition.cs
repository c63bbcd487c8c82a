using System;
using System.Collections.Generic;
using System.Linq;
using KeePassLib;
using KeePassLib.Security;

namespace VelmeVan.App.Services;

/// <summary>
/// Datenbankweites Zusatzfeld-Verzeichnis: Name + Geheim/Sichtbar.
///
/// Es lebt in den DB-CustomData (Schlüssel VelmeVan.Fields), sodass auch Zusatzfelder,
/// die noch in keinem Eintrag stehen, ihren Status tragen.
/// </summary>
public sealed record FieldDefinition(string Name, bool IsProtected);

/// <summary>Das Verzeichnis der Zusatzfelder: Lesen, Schreiben, Umbenennen, Entfernen.</summary>
public static class DatabaseFieldSchema
{
    private const char Trennzeichen = '\t';

    /// <summary>Ein gültiger Zusatzfeldname: nicht leer, ohne Tabulator oder Zeilenumbruch und kein Standardfeld.</summary>
    public static bool IsValidName(string? name)
    {
        // Tabs and line breaks are the column and row separators of the stored schema, so allowing
        // them would split one name into several records.
        if (string.IsNullOrWhiteSpace(name) || name.Contains(Trennzeichen) || name.Contains('\n') || name.Contains('\r'))
            return false;

        // Only the trimmed name is checked against the standard fields, so " Title " counts the
        // same as "Title".
        return EntryFields.IsCustom(name.Trim());
    }

    // Liest das Feldverzeichnis aus der Datenbank.
    public static IReadOnlyList<FieldDefinition> Read(PwDatabase db) => Parse(db.CustomData.Get("VelmeVan.Fields"));

    /// <summary>Liest den rohen DB-CustomData-Wert in das Schema (Doppeltes wird einmal berücksichtigt).</summary>
    public static IReadOnlyList<FieldDefinition> Parse(string? raw)
    {
        var result = new List<FieldDefinition>();
        if (string.IsNullOrEmpty(raw))
            return result;

        // Duplicates are compared ignoring case under the current culture; the first spelling
        // wins, so "PIN" and "pin" become one entry.
        var seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        foreach (string zeile in raw.Split('\n'))
        {
            string[] teile = zeile.Split(Trennzeichen);
            string name = teile[0].Trim();
            if (name.Length == 0 || !seen.Add(name))
                continue;
            // Anything other than exactly "P" in the second column, including a missing column,
            // reads as not protected.
            result.Add(new FieldDefinition(name, teile.Length > 1 && teile[1] == "P"));
        }

        return result;
    }

    /// <summary>Schreibt das Schema zurück in das DB-CustomData.</summary>
    public static void Write(PwDatabase db, IEnumerable<FieldDefinition> fields)
    {
        var sb = new System.Text.StringBuilder();
        foreach (FieldDefinition feld in fields)
        {
            // Ungültige Namen würden das Spaltenformat zerstören
            if (!IsValidName(feld.Name))
                continue;
            if (sb.Length > 0)
                sb.Append('\n');
            sb.Append(feld.Name.Trim()).Append(Trennzeichen).Append(feld.IsProtected ? 'P' : '-');
        }
        db.CustomData.Set("VelmeVan.Fields", sb.ToString());
    }

    /// <summary>Benennt ein Feld bei allen Einträgen in der Datenbank um. gibt die Anzahl der geänderten Einträge zurück. Ziel ungültig oder unverändert → 0.</summary>
    public static int Rename(PwDatabase db, string oldName, string newName)
    {
        // The equality check is case-sensitive, so a rename that only changes case still goes
        // ahead.
        if (!IsValidName(newName) || string.Equals(oldName, newName, StringComparison.Ordinal))
            return 0;

        int count = 0;
        foreach (PwEntry entry in AllEntries(db))
        {
            // Lookup is by the exact old name; entries that spell it differently are not renamed.
            ProtectedString? value = entry.Strings.Get(oldName);
            if (value is null || entry.Strings.Get(newName.Trim()) is not null)
                continue;
            entry.Strings.Remove(oldName);
            // The original ProtectedString is reused, so the protection flag stays as it was.
            entry.Strings.Set(newName.Trim(), value);
            entry.Touch(true);
            count++;
        }
        return count;
    }

    /// <summary>Entfernt ein Feld und all seine Werte bei allen Einträgen. gibt die Anzahl der geänderten Einträge zurück.</summary>
    public static int RemoveEverywhere(PwDatabase db, string name)
    {
        int count = 0;
        foreach (PwEntry entry in AllEntries(db))
        {
            if (entry.Strings.Get(name) is null) continue;
            entry.Strings.Remove(name);
            entry.Touch(true);
            count++;
        }
        return count;
    }

    /// <summary>Setzt Geheimbit bei allen vorhandenen Werten dieses Feldes. gibt die Anzahl der geänderten Einträge zurück.</summary>
    public static int SetProtection(PwDatabase db, string name, bool isProtected)
    {
        int count = 0;
        foreach (PwEntry entry in AllEntries(db))
        {
            ProtectedString? value = entry.Strings.Get(name);
            if (value is null || value.IsProtected == isProtected) continue;
            // A new ProtectedString is needed because the protection flag is set when the string
            // is created.
            entry.Strings.Set(name, new ProtectedString(isProtected, value.ReadString()));
            entry.Touch(true);
            count++;
        }
        return count;
    }

    /// <summary>Zahl der Einträge, die ein Feld nutzen.</summary>
    public static int CountUsing(PwDatabase db, string name) =>
        AllEntries(db).Count(e => e.Strings.Get(name) is not null);

    /// <summary>Vorhandene Zusatzfelder, die noch nicht im Verzeichnis stehen, sortiert.</summary>
    public static IReadOnlyList<string> Unlisted(PwDatabase db, IEnumerable<FieldDefinition> schema)
    {
        var berechnete = new HashSet<string>(schema.Select(f => f.Name), StringComparer.CurrentCultureIgnoreCase);
        var result = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
        foreach (PwEntry entry in AllEntries(db))
            foreach (KeyValuePair<string, ProtectedString> feld in entry.Strings)
                if (EntryFields.IsCustom(feld.Key) && !berechnete.Contains(feld.Key))
                    result.Add(feld.Key);
        return result.ToList();
    }

    /// <summary>
    /// The true argument also gathers entries from all subgroups.
    /// </summary>
    private static IEnumerable<PwEntry> AllEntries(PwDatabase db) => db.RootGroup.GetEntries(true);
}
