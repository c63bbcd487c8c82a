using FluentIcons.Common;
using KeePassLib;

namespace VelmeVan.App.Services;

/// <summary>
/// Ein Feld des Symbolhelfers: ein nativer Kennzeichner, das ihm zugeordnete
/// Symbol und der Name.
/// </summary>
public sealed record PwIconChoice(PwIcon Icon, Symbol Symbol, string Name)
{
    /// <summary>
    /// Icon is redeclared as a get-only property, so `with` expressions cannot change it.
    /// </summary>
    public PwIcon Icon { get; } = Icon;
}

/// <summary>
/// Die Reihenfolge des Helfers: alle neunundsechzig Kennzeichner, jeder mit
/// seinem Symbol aus <see cref="PwIconMapper"/> und seinem Namen.
/// </summary>
public static class PwIconChoices
{
    private static IReadOnlyList<PwIconChoice> Build()
    {
        List<PwIconChoice> all = [];
        // The loop relies on the PwIcon values running without gaps from 0 up to PwIcon.Count.
        for (PwIcon icon = 0; icon < PwIcon.Count; icon++)
        {
            all.Add(new PwIconChoice(icon, PwIconMapper.ToSymbol(icon), Spaced(icon.ToString())));
        }

        return all;
    }

    /// <summary>
    /// <c>PersonNetwork</c> gibt <c>Person Network</c>: vor jedem Großbuchstaben,
    /// dem kein Großbuchstabe vorausgeht, steht ein Leerzeichen.
    /// </summary>
    private static string Spaced(string name)
    {
        System.Text.StringBuilder sb = new(name.Length + 8);
        for (int i = 0; i < name.Length; i++)
        {
            // Runs of capitals stay together: "CDRom" becomes "CDRom", "EMailBox" becomes "EMail
            // Box".
            if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1]))
            {
                sb.Append(' ');
            }

            sb.Append(name[i]);
        }

        return sb.ToString();
    }

    /// <summary>
    /// The list is built once when the type is first used and then shared by every caller.
    /// </summary>
    public static IReadOnlyList<PwIconChoice> All { get; } = Build();
}
