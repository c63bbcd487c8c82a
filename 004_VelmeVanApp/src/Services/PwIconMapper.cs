/*
 * Maps KeePass icon identifiers to Fluent symbols with a single switch expression and no state, so
 * it can be called from anywhere. PwIconChoices calls it once per identifier to build the icon
 * picker. The mapping only goes one way: several identifiers share one symbol, so a symbol cannot
 * be turned back into its identifier. Any value without its own arm falls back to a question-mark
 * symbol rather than throwing.
 */
using FluentIcons.Common;
using KeePassLib;

namespace VelmeVan.App.Services;

/// <summary>
/// Ordnet jedem KeePass-Kennzeichner ein Symbol zu; unbekannte Kennzeichner
/// erhalten ein Ersatzsymbol.
/// </summary>
public static class PwIconMapper
{
    /// <summary>
    /// Each identifier is matched by value. Many share a symbol: CDRom, Disk, Drive, DriveWindows,
    /// Memory and Package all give Storage, and Tux and Apple both give Laptop. Any identifier
    /// without an arm, such as PwIcon.Count or an integer cast to PwIcon that has no named member,
    /// gets QuestionCircle. Put new arms above the discard arm, because arms are tried in order and
    /// an arm after the discard could never match.
    /// </summary>
    public static Symbol ToSymbol(PwIcon icon) => icon switch
    {
        PwIcon.Key => Symbol.Key,
        PwIcon.World => Symbol.Globe,
        PwIcon.Warning => Symbol.Warning,
        PwIcon.NetworkServer => Symbol.Server,
        PwIcon.MarkedDirectory => Symbol.AppFolder,
        PwIcon.UserCommunication => Symbol.Chat,
        PwIcon.Parts => Symbol.Wrench,
        PwIcon.Notepad => Symbol.Note,
        PwIcon.WorldSocket => Symbol.PlugConnected,
        PwIcon.Identity => Symbol.PersonKey,
        PwIcon.PaperReady => Symbol.DocumentCheckmark,
        PwIcon.Digicam => Symbol.Camera,
        PwIcon.IRCommunication => Symbol.Chat,
        PwIcon.MultiKeys => Symbol.Key,
        PwIcon.Energy => Symbol.BatteryCharge,
        PwIcon.Scanner => Symbol.Camera,
        PwIcon.WorldStar => Symbol.GlobeStar,
        PwIcon.CDRom => Symbol.Storage,
        PwIcon.Monitor => Symbol.Desktop,
        PwIcon.EMail => Symbol.Mail,
        PwIcon.Configuration => Symbol.Settings,
        PwIcon.ClipboardReady => Symbol.ClipboardCheckmark,
        PwIcon.PaperNew => Symbol.DocumentAdd,
        PwIcon.Screen => Symbol.Desktop,
        PwIcon.EnergyCareful => Symbol.BatteryWarning,
        PwIcon.EMailBox => Symbol.MailInbox,
        PwIcon.Disk => Symbol.Storage,
        PwIcon.Drive => Symbol.Storage,
        PwIcon.PaperQ => Symbol.DocumentQuestionMark,
        PwIcon.TerminalEncrypted => Symbol.WindowShield,
        PwIcon.Console => Symbol.WindowConsole,
        PwIcon.Printer => Symbol.Print,
        PwIcon.ProgramIcons => Symbol.Apps,
        PwIcon.Run => Symbol.Play,
        PwIcon.Settings => Symbol.Settings,
        PwIcon.WorldComputer => Symbol.GlobeDesktop,
        PwIcon.Archive => Symbol.Archive,
        PwIcon.Homebanking => Symbol.Money,
        PwIcon.DriveWindows => Symbol.Storage,
        PwIcon.Clock => Symbol.Clock,
        PwIcon.EMailSearch => Symbol.Mail,
        PwIcon.PaperFlag => Symbol.Flag,
        PwIcon.Memory => Symbol.Storage,
        PwIcon.TrashBin => Symbol.Delete,
        PwIcon.Note => Symbol.Note,
        PwIcon.Expired => Symbol.CalendarCancel,
        PwIcon.Info => Symbol.Info,
        PwIcon.Package => Symbol.Storage,
        PwIcon.Folder => Symbol.Folder,
        PwIcon.FolderOpen => Symbol.FolderOpen,
        PwIcon.FolderPackage => Symbol.FolderZip,
        PwIcon.LockOpen => Symbol.LockOpen,
        PwIcon.PaperLocked => Symbol.DocumentLock,
        PwIcon.Checked => Symbol.CheckmarkCircle,
        PwIcon.Pen => Symbol.Pen,
        PwIcon.Thumbnail => Symbol.Image,
        PwIcon.Book => Symbol.Book,
        PwIcon.List => Symbol.List,
        PwIcon.UserKey => Symbol.PersonKey,
        PwIcon.Tool => Symbol.Wrench,
        PwIcon.Home => Symbol.Home,
        PwIcon.Star => Symbol.Star,
        PwIcon.Tux => Symbol.Laptop,
        PwIcon.Feather => Symbol.Pen,
        PwIcon.Apple => Symbol.Laptop,
        PwIcon.Wiki => Symbol.Book,
        PwIcon.Money => Symbol.Money,
        PwIcon.Certificate => Symbol.Certificate,
        PwIcon.BlackBerry => Symbol.Phone,
        _ => Symbol.QuestionCircle,
    };
}
