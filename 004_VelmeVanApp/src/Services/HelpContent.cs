/*
 * Assembles the help pages shown in the app. One of two embedded help texts, German or English, is
 * parsed into topics by HelpDocument.Parse. Any topic whose ShowsShortcuts is true gets the
 * current keyboard shortcuts appended to its items. That shortcut list comes from Shortcuts, which
 * renders the editable vault-window bindings after applying the user's overrides, followed by the
 * system-wide hotkeys. SystemWide yields exactly the tuple sequence that Shortcuts takes as its
 * third argument, reading only the enabled global hotkey commands. The class keeps no state of its
 * own, so every call recomputes from its arguments and the static ShortcutBindings and
 * GlobalHotkeys members.
 */
using VelmeVan.App.Localisation;

namespace VelmeVan.App.Services;

/// <summary>
/// Baut aus dem Hilfetext und den Tastenkürzeln den Inhalt.
/// </summary>
public static class HelpContent
{
    /// <summary>
    /// Returns a new list on every call. Topics come out in the order Parse yields them, so section
    /// order is decided by the help text alone. The shortcuts list is neither copied nor filtered:
    /// the same items are appended, in the given order, to each topic whose ShowsShortcuts is true.
    /// If two topics carried that flag, both would list every shortcut. An empty shortcuts list
    /// leaves such a topic with only its own items.
    /// </summary>
    public static IReadOnlyList<HelpTopic> Build(
        string language,
        IReadOnlyList<HelpItem> shortcuts)
    {
        // Exact, case-sensitive comparison, so only the string "de" selects German. Any other
        // value falls back to the English text, including "DE", "de-DE" or null (the string ==
        // operator returns false for null rather than throwing). Callers must pass the two-letter
        // lower-case code to get German.
        string text = language == "de" ? HelpDe : HelpEn;

        // Collected into a List so the result can be returned as IReadOnlyList. The caller
        // receives this one instance, and nothing else in the class keeps a reference to it.
        var topics = new List<HelpTopic>();
        // The whole selected constant is handed to Parse in one piece, and whatever Parse yields
        // is enumerated exactly once here. Each call to Build parses the text afresh, so no topic
        // list is carried over from one call to the next.
        foreach (HelpTopic topic in HelpDocument.Parse(text))
        {
            // Topics without the flag pass through as the very instance Parse produced; only
            // flagged topics are rebuilt below.
            if (!topic.ShowsShortcuts)
            {
                // An unchanged topic keeps its position in the output, between whatever topics
                // precede and follow it in the text.
                topics.Add(topic);
                // Without this continue, a plain topic would fall through into the shortcut
                // branch, be added a second time and receive the shortcut list as well.
                continue;
            }

            // Die Kürzel kommen hinter die Punkte, die der Text selbst bringt.
            var items = new List<HelpItem>(topic.Items);
            // The copy taken from topic.Items comes first, so the shortcut rows follow the topic's
            // own points, and appending to the copy leaves the parsed topic's list untouched.
            // Example: a section with 2 bullet points and a shortcut list of 12 entries ends up
            // with 14 items, the points at positions 1–2 and the shortcuts at 3–14.
            items.AddRange(shortcuts);
            // The with expression makes a non-destructive copy with only Items replaced. The
            // heading and any other members carry over unchanged, and the instance Parse produced
            // is left as it was.
            topics.Add(topic with { Items = items });
        }
        // The list's length equals the number of topics Parse produced, since every topic is added
        // exactly once, either unchanged or rebuilt.
        return topics;
    }

    /// <summary>
    /// Alle Kürzel, wie sie gerade gelten: die aus dem Vault-Fenster (mit
    /// den eigenen Abweichungen) und die systemweiten.
    /// </summary>
    public static IReadOnlyList<HelpItem> Shortcuts(
        IEnumerable<ShortcutOverride> overrides,
        bool isMacOS,
        IEnumerable<(string CommandLabel, Avalonia.Input.KeyGesture Gesture)> systemWide)
    {
        // Rows are appended in two blocks, editable vault shortcuts first and system-wide hotkeys
        // second. Nothing is sorted or deduplicated, so a gesture present in both blocks appears
        // twice, once with each label.
        var items = new List<HelpItem>();

        // Effective is given the user's overrides and the platform flag and returns one gesture
        // per vault shortcut. The same isMacOS is passed again to Display, so both the gesture
        // chosen and the way it is written follow one platform setting. The dictionary is built
        // once per call and only read afterwards.
        Dictionary<VaultShortcut, Avalonia.Input.KeyGesture> effective =
            ShortcutBindings.Effective(overrides, isMacOS);
        // Editable decides which shortcuts are listed and in what order; the dictionary's own
        // ordering plays no part. Every entry of Editable must be a key of effective. The indexer
        // below throws KeyNotFoundException for a missing key, and the whole list would then fail
        // to build.
        foreach (VaultShortcut shortcut in ShortcutBindings.Editable)
        {
            // HelpItem takes the rendered key combination first and the readable label second, the
            // same order used for system-wide rows below, so both blocks render alike. Label is
            // called without isMacOS, so only the key text, not the description, depends on the
            // platform.
            items.Add(new HelpItem(
                ShortcutBindings.Display(effective[shortcut], isMacOS),
                ShortcutBindings.Label(shortcut)));
        }

        // systemWide is enumerated here exactly once, after the editable block is complete. When
        // it is the iterator from SystemWide, this loop is what actually runs it. The hotkeys
        // enabled and bound at this moment are therefore the ones listed. An empty sequence adds
        // no rows.
        foreach ((string commandLabel, Avalonia.Input.KeyGesture gesture) in systemWide)
        {
            // Display renders the system-wide gesture with the same isMacOS flag as the editable
            // ones. The label is taken as given; when it comes from SystemWide, it has already
            // been resolved through Strings.Get.
            items.Add(new HelpItem(ShortcutBindings.Display(gesture, isMacOS), commandLabel));
        }

        // Count example: 10 editable shortcuts and 3 enabled system-wide hotkeys give a returned
        // list of 13 items, the first 10 in Editable order and the last 3 in the order systemWide
        // produced them.
        return items;
    }

    /// <summary>
    /// Die systemweiten Kürzel, nur die eingeschalteten.
    /// </summary>
    public static IEnumerable<(string CommandLabel, Avalonia.Input.KeyGesture Gesture)> SystemWide()
    {
        // As an iterator method, nothing here runs when SystemWide is called. GlobalHotkeys.All is
        // read only when the result is enumerated, and afresh on every enumeration. Enumerating
        // twice can therefore give different rows if a command was switched on or off in between.
        // Commands are yielded in the order All provides them.
        foreach (GlobalHotkeyCommands command in GlobalHotkeys.All)
        {
            // Disabled commands are dropped entirely rather than listed without a binding, so a
            // hotkey switched off does not appear among the help rows at all.
            if (!command.IsEnabled)
            {
                // Moves on without yielding. The sequence can therefore be shorter than All, or
                // empty when every command is off.
                continue;
            }
            // The tuple's element names match the parameter Shortcuts expects, so this sequence
            // can be passed straight in. The label is resolved through Strings.Get at enumeration
            // time, so it comes in whatever language the string table holds then. The gesture is
            // the gesture element of the tuple Current returns at that moment.
            yield return (
                VelmeVan.App.Localisation.Strings.Get(command.LabelKey),
                command.Current().gesture);
        }
    }

    private const string HelpDe =
        "# Was VelmeVan ist\n" +
        "VelmeVan ist ein Passwortmanager für macOS, der Datenbanken im\n" +
        "KeePass-Format (.kdbx) liest und schreibt. Es gibt kein Konto, keine\n" +
        "Anmeldung und keinen Dienst dahinter: die Datenbank ist eine Datei, und sie\n" +
        "gehört dir.\n" +
        "\n" +
        "Wer schon KeePass, KeePassXC, KeePassium oder Strongbox benutzt, kann\n" +
        "dieselbe Datei weiter benutzen - VelmeVan schreibt sie mit demselben Code,\n" +
        "den KeePass selbst dafür verwendet.\n" +
        "\n" +
        "- Die Datei :: Eine einzige .kdbx, dort, wo du sie hingelegt hast. Ohne\n" +
        "  eingerichteten Abgleich verlässt nichts davon diesen Mac.\n" +
        "- Verschlüsselung :: Eine neue Datenbank legt VelmeVan an wie KeePass:\n" +
        "  AES-256 mit der klassischen Schlüsselableitung. Eine vorhandene Datei\n" +
        "  behält, was in ihr steht - auch Argon2 und KDBX 4.\n" +
        "- Was daneben liegt :: Einstellungen, zuletzt geöffnete Dateien, Spalten und\n" +
        "  Fenstergrößen in ~/Library/Application Support/VelmeVan/settings.json.\n" +
        "  Kennwörter stehen dort nicht - mit einer Ausnahme, die du selbst\n" +
        "  einschaltest (siehe „Sicherheit“).\n" +
        "- Mehrere Datenbanken :: Jede offene Datenbank bekommt einen Reiter. Bei\n" +
        "  einer einzigen blendet sich die Reiterleiste aus.\n" +
        "\n" +
        "# Erste Schritte\n" +
        "Beim ersten Start steht die Startseite da: eine neue Datenbank anlegen, eine\n" +
        "vorhandene öffnen, oder eine aus OneDrive holen.\n" +
        "\n" +
        "- Neue Datenbank :: Datei › Neue Datenbank. Du wählst den Ort und legst das\n" +
        "  Hauptkennwort fest. Es ist das einzige, was die Datei schützt, und es gibt\n" +
        "  keinen Weg daran vorbei - eine vergessene Datenbank ist verloren.\n" +
        "- Schlüsseldatei :: Zusätzlich oder statt eines Kennworts. Im Kennwortdialog\n" +
        "  legt der Knopf „+“ eine neue an (KeePass' eigenes .keyx-Format). Sie gehört\n" +
        "  nicht neben die Datenbank, sonst schützt sie nichts - und wer sie\n" +
        "  überschreibt, sperrt sich aus.\n" +
        "- Öffnen :: Datei › Datenbank öffnen, oder Datei › Zuletzt verwendet. Die\n" +
        "  zuletzt geöffnete Datei bietet VelmeVan beim Start von selbst an.\n" +
        "- Speichern :: Änderungen gelten erst mit dem Speichern. Ist die Datenbank\n" +
        "  mit OneDrive verbunden und der sofortige Abgleich eingeschaltet, lädt\n" +
        "  VelmeVan dabei gleich hoch - das Menü sagt dann „Speichern und abgleichen“.\n" +
        "- Hauptkennwort ändern :: Datei › Datenbank-Einstellungen › Sicherheit. Der\n" +
        "  Knopf wirkt sofort, nicht erst mit OK.\n" +
        "\n" +
        "# Einträge und Gruppen\n" +
        "Links der Gruppenbaum, in der Mitte die Einträge, unten die Vorschau. Ein\n" +
        "Klick wählt aus, ein Doppelklick öffnet zum Bearbeiten - auf die URL\n" +
        "öffnet er sie im Browser.\n" +
        "\n" +
        "- Anlegen :: Der neue Eintrag entsteht in der ausgewählten Gruppe. Im\n" +
        "  Bearbeiten-Fenster lässt sich die Gruppe im Feld „Gruppe“ noch ändern.\n" +
        "- Verschieben :: Einträge lassen sich im Baum auf eine Gruppe ziehen, per\n" +
        "  Rechtsklick › „In Gruppe verschieben“ umhängen, oder eben über das Feld im\n" +
        "  Bearbeiten-Fenster. Gruppen selbst lassen sich ebenso ziehen.\n" +
        "- Löschen :: Ist der Papierkorb eingeschaltet (Datenbank-Einstellungen ›\n" +
        "  Papierkorb), landet Gelöschtes zuerst dort und lässt sich zurückholen.\n" +
        "- Verlauf :: Jede Änderung legt eine Fassung ab. Der Reiter „Verlauf“ zeigt\n" +
        "  sie und stellt eine davon wieder her - das ist selbst wieder rückgängig zu\n" +
        "  machen, denn der Stand davor wird vorher gesichert.\n" +
        "- Anhänge :: Reiter „Erweitert“. Dateien liegen dann **in** der .kdbx und\n" +
        "  machen sie entsprechend grösser.\n" +
        "- Ablauf :: Ein Eintrag kann ein Ablaufdatum tragen. Abgelaufene stehen\n" +
        "  durchgestrichen in der Liste, und sieben Tage vorher meldet die Vorschau\n" +
        "  es.\n" +
        "- Tags :: Freie Schlagwörter, mehrere durch Komma getrennt - das Feld auf\n" +
        "  „Allgemein“. Die Suche findet sie, auch solche, die ein anderes Programm\n" +
        "  gesetzt hat, und die Eintragsliste hat eine Spalte dafür.\n" +
        "- Symbol :: Der Knopf neben „Titel“ öffnet die Standardsymbole des\n" +
        "  KeePass-Formats; Gruppen haben denselben Knopf. Einige sehen hier gleich\n" +
        "  aus, weil der Zeichensatz sie nicht unterscheidet - gespeichert wird\n" +
        "  trotzdem das gewählte, und in KeePass sind es zwei verschiedene Bilder.\n" +
        "\n" +
        "# Eigene Felder\n" +
        "Ausser Titel, Benutzername, Kennwort, URL und Notizen kann ein Eintrag eigene\n" +
        "Felder tragen - Kundennummer, PIN, Ansprechpartner.\n" +
        "\n" +
        "- Einmal je Datenbank :: Die Felder werden unter Ansicht › Eigene Felder\n" +
        "  festgelegt und gelten dann für **alle** Einträge. Das ist Absicht: würde\n" +
        "  jeder Eintrag seine eigenen anlegen, hätte man nach einem halben Jahr\n" +
        "  „Kundennr.“, „Kundennummer“ und „Kunden-Nr“ nebeneinander.\n" +
        "- Geschützt :: Ein Feld lässt sich als geschützt kennzeichnen. Es steht dann\n" +
        "  verdeckt da, wie das Kennwort, und wird in der Datei verschlüsselt.\n" +
        "- Umbenennen und entfernen :: Beides wirkt auf allen Einträgen gleichzeitig,\n" +
        "  und der Dialog sagt vorher, wie viele betroffen sind.\n" +
        "- In der Liste :: Eigene Felder lassen sich als Spalten einblenden -\n" +
        "  Rechtsklick auf eine Spaltenüberschrift.\n" +
        "\n" +
        "# Die Eintragsliste\n" +
        "- Spalten :: Rechtsklick auf die Spaltenüberschriften blendet Spalten ein und\n" +
        "  aus, auch die eigenen Felder. Breite und Reihenfolge merkt sich VelmeVan.\n" +
        "- Kennwörter :: Standardmässig verdeckt. Rechtsklick › „Kennwort im Klartext\n" +
        "  anzeigen“ zeigt eines, Einstellungen › Oberfläche alle. Sichtbare\n" +
        "  Kennwörter sind eingefärbt: Buchstaben, Ziffern und Sonderzeichen in\n" +
        "  verschiedenen Farben, damit man sie ablesen kann, ohne zu raten.\n" +
        "- Vorschau unten :: Zeigt den ausgewählten Eintrag. Ein Doppelklick auf\n" +
        "  Benutzername, Kennwort, OTP oder ein eigenes Feld kopiert den Wert.\n" +
        "- Zwischenablage :: Kopiertes wird nach 15 Sekunden wieder gelöscht - aber\n" +
        "  nur, wenn es in der Zwischenablage noch dasselbe ist. Die Zeit lässt sich\n" +
        "  in den Einstellungen ändern.\n" +
        "\n" +
        "# Suchen\n" +
        "- Im Fenster :: Das Suchfeld oben durchsucht Titel, Benutzername, URL,\n" +
        "  Notizen und die eigenen Felder der ganzen Datenbank. Die Spalte „Gruppe“\n" +
        "  sagt dann, woher ein Treffer kommt.\n" +
        "- Detailsuche :: Erlaubt, die Felder einzeln zu wählen, Gross- und\n" +
        "  Kleinschreibung zu beachten, abgelaufene Einträge auszuschliessen und mit\n" +
        "  regulären Ausdrücken zu suchen.\n" +
        "- Baum :: Im Gruppenbaum springt Tippen zur passenden Gruppe.\n" +
        "\n" +
        "# Die Schnellsuche\n" +
        "Das Kürzel öffnet über jeder Anwendung ein Suchfeld - VelmeVan muss dafür\n" +
        "nicht im Vordergrund sein und das Hauptfenster nicht offen. Das ist der\n" +
        "schnellste Weg zu einem Kennwort.\n" +
        "\n" +
        "- Treffer :: Tippen sucht in allen entsperrten Datenbanken. Die Eingabetaste\n" +
        "  tippt den Treffer in die Anwendung, die vorher vorn war; die Kürzel daneben\n" +
        "  kopieren Benutzername, Kennwort, OTP oder öffnen die URL.\n" +
        "- Im Tresor zeigen :: Das Kürzel dafür springt aus der Trefferliste zum\n" +
        "  Eintrag im Tresorfenster - für alles, was das Flyout nicht kann: Verlauf,\n" +
        "  Anhänge, eigene Felder.\n" +
        "- Handlungen :: Wer ein Stichwort ausschreibt, bekommt statt eines Treffers\n" +
        "  eine Handlung: „generate“ für den Generator, „new“ für einen neuen Eintrag,\n" +
        "  „sync“ für den Abgleich, „vault“, „settings“, „quit“. Ausgeschrieben - ein\n" +
        "  Präfix wählt sie nicht vor, sonst stünde „neu“ der Suche nach „Neuberger“\n" +
        "  im Weg.\n" +
        "- Nichts gefunden :: Dann steht dort „… als neuen Eintrag anlegen“, mit dem\n" +
        "  Getippten als Titel. Der Weg vom Suchen zum Anlegen ist damit eine Taste.\n" +
        "- Gruppe wählen :: Beim Anlegen fragt die Schnellsuche, wohin. Die zuletzt\n" +
        "  benutzte Gruppe ist vorgewählt, Untergruppen öffnen sich mit der\n" +
        "  Eingabetaste, Esc geht einen Schritt zurück.\n" +
        "\n" +
        "# Kennwörter erzeugen\n" +
        "Den Generator gibt es im Bearbeiten-Fenster, unter Extras, und mit einem\n" +
        "eigenen systemweiten Kürzel - dort landet das Ergebnis mit OK gleich in der\n" +
        "Zwischenablage.\n" +
        "\n" +
        "- Zeichenarten :: Grossbuchstaben, Kleinbuchstaben, Ziffern, Sonderzeichen,\n" +
        "  dazu die Länge.\n" +
        "- Ausschliessen :: Einzelne Zeichen lassen sich verbieten, ähnlich aussehende\n" +
        "  (0/O, 1/l/I) in einem Rutsch, und Wiederholungen unterbinden.\n" +
        "- Muster :: Für Kennwörter mit fester Form. „ulll\\-dddd“ heisst:\n" +
        "  Grossbuchstabe, drei Kleinbuchstaben, ein wörtlicher Bindestrich, vier\n" +
        "  Ziffern. Es ist KeePass' eigene Mustersprache.\n" +
        "- Güte :: Unter dem Feld steht, wie viele Bit Entropie das Erzeugte hat -\n" +
        "  geschätzt mit demselben Verfahren wie in KeePass, das auch Muster und\n" +
        "  geläufige Wörter erkennt.\n" +
        "\n" +
        "# Auto-Type\n" +
        "Auto-Type tippt Benutzername und Kennwort in ein anderes Programm, statt sie\n" +
        "über die Zwischenablage zu schicken.\n" +
        "\n" +
        "- So läuft es :: VelmeVan merkt sich, welche Anwendung vorher vorn war, geht\n" +
        "  in den Hintergrund und tippt dort. Aus der Schnellsuche heraus ist das der\n" +
        "  gewöhnliche Weg.\n" +
        "- Voraussetzung :: macOS muss VelmeVan unter Systemeinstellungen ›\n" +
        "  Datenschutz & Sicherheit › Bedienungshilfen erlauben, Tastendrücke zu\n" +
        "  senden. Ohne das passiert nichts - VelmeVan sagt es dann auch.\n" +
        "- Eigene Abfolge :: Im Bearbeiten-Fenster, Reiter „Auto-Type“. Voreingestellt\n" +
        "  ist Benutzername, Tabulator, Kennwort, Eingabetaste. Ein Eintrag kann\n" +
        "  Auto-Type auch ganz abschalten.\n" +
        "- Nur das Kennwort :: Ein eigenes Kürzel lässt den Benutzernamen weg - für\n" +
        "  Felder, in denen er schon steht.\n" +
        "- Aus jedem Fenster heraus :: Ein systemweites Kürzel liest den Titel des\n" +
        "  Fensters, das gerade vorne steht, und tippt den Eintrag, der dazu gehört.\n" +
        "  Passt genau einer, geschieht es ohne Rückfrage; passen mehrere, fragt die\n" +
        "  Schnellsuche; passt keiner, wird nichts getippt. **Ab Werk ausgeschaltet** -\n" +
        "  einzuschalten unter Einstellungen › Tastatur.\n" +
        "- Welches Fenster zu welchem Eintrag :: Reiter „Auto-Type“, Liste\n" +
        "  „Fenstertitel-Zuordnungen“. * steht für beliebigen Text, //…// ist ein\n" +
        "  regulärer Ausdruck. Ohne Zuordnung passt ein Eintrag auf jedes Fenster,\n" +
        "  dessen Titel seinen Titel enthält.\n" +
        "\n" +
        "# Einmalkennwörter (TOTP)\n" +
        "- Einrichten :: Bearbeiten-Fenster, Reiter „TOTP“. Dort lässt sich das rohe\n" +
        "  Base32-Secret einfügen oder die vollständige otpauth://-Adresse aus dem\n" +
        "  QR-Code.\n" +
        "- Anzeigen :: Der Code läuft mit, samt Balken bis zum Wechsel - im Editor, in\n" +
        "  der Vorschau, in der Schnellsuche und, wenn eingeblendet, in der Spalte\n" +
        "  „OTP“.\n" +
        "- Kompatibel :: Gelesen werden beide üblichen Schreibweisen, die von\n" +
        "  KeePassXC (Feld „otp“) und die von KeePass 2 (Felder „TimeOtp-…“).\n" +
        "  Geschrieben wird die erste.\n" +
        "\n" +
        "# Sicherheit\n" +
        "- Automatisch sperren :: Nach fünf Minuten ohne Eingabe sperrt VelmeVan\n" +
        "  alle offenen Datenbanken und verlangt das Hauptkennwort erneut. Die Zeit\n" +
        "  lässt sich ändern oder abschalten. Lässt sich eine Änderung dabei nicht\n" +
        "  speichern, wird sie verschlüsselt gesichert und kommt beim Entsperren\n" +
        "  zurück.\n" +
        "- Bei Systemsperre :: Wird der Bildschirm gesperrt oder der Mac schlafen\n" +
        "  gelegt, sperrt VelmeVan mit.\n" +
        "- Touch ID :: Nach dem ersten erfolgreichen Entsperren fragt VelmeVan, ob\n" +
        "  die Datenbank künftig per Fingerabdruck geöffnet werden soll. Dafür wird\n" +
        "  das Hauptkennwort verschlüsselt auf diesem Mac abgelegt; der Schlüssel\n" +
        "  dazu liegt im Schlüsselbund. Widerrufbar unter Einstellungen › Sicherheit.\n" +
        "- Windows Hello :: Unter Windows dasselbe mit Windows Hello - PIN,\n" +
        "  Fingerabdruck oder Gesicht, was eingerichtet ist. Der Schlüssel liegt an\n" +
        "  das Windows-Konto gebunden auf diesem PC. Anders als unter macOS macht ein\n" +
        "  neu eingerichteter Fingerabdruck den Zugang dort nicht ungültig.\n" +
        "- Was dabei ehrlich dazugehört :: Solange VelmeVan nur ad-hoc signiert ist,\n" +
        "  ist die Touch-ID-Abfrage ein Tor **vor dieser Anwendung**, keine\n" +
        "  kryptografische Bindung an den Fingerabdruck. Wer Dateien im Programmordner\n" +
        "  austauschen kann, kommt daran vorbei. Ändern sich die hinterlegten\n" +
        "  Fingerabdrücke, verwirft VelmeVan den Datensatz und fragt wieder nach dem\n" +
        "  Kennwort.\n" +
        "- Sperren von Hand :: Datei › Sperren, oder das Symbol in der Menüleiste.\n" +
        "\n" +
        "# Abgleich mit OneDrive\n" +
        "Eine Datenbank kann mit einer Datei in OneDrive, SharePoint oder einem Team\n" +
        "verbunden werden. Der Abgleich ist kein Hochladen - beide Seiten werden\n" +
        "zusammengeführt.\n" +
        "\n" +
        "- Einrichten :: Datei › Mit OneDrive, SharePoint oder Teams. Die Anmeldung\n" +
        "  läuft über Microsoft; das Anmeldetoken liegt im Schlüsselbund, nicht in den\n" +
        "  Einstellungen.\n" +
        "- Zusammenführen :: Geändertes auf beiden Seiten wird eintragsweise\n" +
        "  zusammengeführt, nach Änderungszeit, mit dem Verlauf als Netz - derselbe\n" +
        "  Algorithmus wie in KeePass. Verschieben, Umbenennen und Löschen reisen\n" +
        "  mit.\n" +
        "- Automatisch :: Auf Wunsch gleicht VelmeVan bei jedem Speichern ab und\n" +
        "  zusätzlich in festen Abständen. Eine gesperrte Datenbank wird dabei nie von\n" +
        "  selbst geöffnet.\n" +
        "- Ohne Cloud :: Datei › Zusammenführen holt die Änderungen aus einer zweiten\n" +
        "  .kdbx - etwa von einem USB-Stick oder aus einem geteilten Ordner.\n" +
        "- Nextcloud :: Datei › Mit Nextcloud verbinden. Server eingeben, im Browser\n" +
        "  auf der Seite des Servers anmelden - VelmeVan bekommt dabei nur ein\n" +
        "  App-Passwort für dieses Gerät, das im Schlüsselbund liegt und sich in\n" +
        "  Nextcloud unter Sicherheit › Geräte & Sitzungen widerrufen lässt. Danach\n" +
        "  gleicht VelmeVan wie mit OneDrive ab, der Nextcloud-Client wird dafür\n" +
        "  nicht gebraucht.\n" +
        "- Geteilter Ordner :: Liegt die .kdbx in Nextcloud, Dropbox oder auf einer\n" +
        "  Freigabe, die ein zweiter Rechner beschreibt, übernimmt VelmeVan dessen\n" +
        "  Änderungen nach wenigen Sekunden von selbst und führt sie vor jedem\n" +
        "  Speichern ein - überschrieben wird nichts.\n" +
        "- Eigener Server :: Der Menüpunkt steht schon da, die Sache dahinter ist noch\n" +
        "  nicht gebaut.\n" +
        "\n" +
        "# Tastenkürzel\n" +
        "Alle Kürzel dieser Liste lassen sich unter Einstellungen › Tastatur\n" +
        "umbelegen. Hier steht, was gerade gilt.\n" +
        "\n" +
        "@shortcuts\n" +
        "\n" +
        "# Aussehen und Sprache\n" +
        "- Oberfläche :: Einstellungen › Oberfläche. Hell, dunkel oder wie das System,\n" +
        "  dazu mehrere Farbgebungen. Glas, Signal und Systemhaus sind immer dunkel,\n" +
        "  Windows Classic ist immer hell; nur „Windows\" folgt der Wahl.\n" +
        "- Sprache :: Deutsch und Englisch, oder wie das System. Ein Wechsel wirkt\n" +
        "  nach einem Neustart, den VelmeVan selbst anbietet.\n" +
        "- In der Menüleiste :: VelmeVan lebt auch nach dem Schliessen des Fensters\n" +
        "  weiter und ist über das Symbol oben rechts wieder da. Auf Wunsch startet es\n" +
        "  bei der Anmeldung mit.\n" +
        "\n" +
        "# Updates\n" +
        "- Prüfen :: VelmeVan › Nach Updates suchen. Beim Start geschieht es auf\n" +
        "  Wunsch von selbst, höchstens einmal am Tag.\n" +
        "- Was geprüft wird :: Die Ankündigung ist signiert und trägt die Prüfsumme\n" +
        "  des Pakets; heruntergeladen wird erst, wenn die Unterschrift stimmt, und\n" +
        "  installiert erst, wenn die Prüfsumme passt.\n" +
        "- Zurück :: Geht nach einem Update etwas schief, stellt Einstellungen ›\n" +
        "  Erweitert die vorherige Fassung wieder her.\n" +
        "- Unter Windows :: Prüfen über Einstellungen › Erweitert oder Hilfe › Über\n" +
        "  VelmeVan. Liegt VelmeVan in C:\\Program Files, fragt Windows vor dem\n" +
        "  Austausch nach Administratorrechten; wer ablehnt, behält die laufende\n" +
        "  Fassung.\n" +
        "\n" +
        "# Was VelmeVan nicht kann\n" +
        "Damit niemand danach sucht:\n" +
        "\n" +
        "- Import :: Aus anderen Passwort-Managern gibt es noch keinen Weg herein -\n" +
        "  weder CSV noch KeePass' XML-Export. Eine vorhandene .kdbx wird dagegen\n" +
        "  einfach geöffnet, ohne Import.\n" +
        "- Browser :: Keine Erweiterung für Safari, Chrome oder Firefox. Auto-Type und\n" +
        "  die Schnellsuche treten an ihre Stelle.\n" +
        "- Eigene Symbole :: Die eingebauten Symbole des KeePass-Formats lassen sich\n" +
        "  anzeigen und wählen, eigene PNG-Symbole aus einer fremden Datei nicht.\n" +
        "- Andere Systeme :: macOS und Windows, kein Linux. Unter Windows ist Windows\n" +
        "  Hello eine Abfrage vor VelmeVan und noch nicht an das TPM gebunden.\n" +
        "- Plugins :: KeePass-Plugins laufen in VelmeVan nicht.";

    private const string HelpEn =
        "# What VelmeVan is\n" +
        "VelmeVan is a password manager for macOS that reads and writes databases in\n" +
        "the KeePass format (.kdbx). There is no account, no sign-up and no service\n" +
        "behind it: the database is a file, and it is yours.\n" +
        "\n" +
        "Anyone already using KeePass, KeePassXC, KeePassium or Strongbox can go on\n" +
        "using the same file - VelmeVan writes it with the very code KeePass uses\n" +
        "for it.\n" +
        "\n" +
        "- The file :: A single .kdbx, wherever you put it. Without sync set up,\n" +
        "  none of it leaves this Mac.\n" +
        "- Encryption :: A new database is created the way KeePass creates one:\n" +
        "  AES-256 with the classic key derivation. An existing file keeps whatever\n" +
        "  is in it, Argon2 and KDBX 4 included.\n" +
        "- What sits beside it :: Settings, recently opened files, columns and window\n" +
        "  sizes in ~/Library/Application Support/VelmeVan/settings.json. No\n" +
        "  passwords live there - with one exception you switch on yourself (see\n" +
        "  \"Security\").\n" +
        "- Several databases :: Each open database gets a tab. With only one open,\n" +
        "  the tab strip hides itself.\n" +
        "\n" +
        "# Getting started\n" +
        "On first launch the start page offers three ways in: create a database, open\n" +
        "an existing one, or fetch one from OneDrive.\n" +
        "\n" +
        "- New database :: File › New database. You choose where it goes and set the\n" +
        "  master password. It is the only thing protecting the file, and there is no\n" +
        "  way around it - a forgotten database is lost.\n" +
        "- Key file :: As well as a password, or instead of one. In the password\n" +
        "  dialog the \"+\" button creates one (KeePass's own .keyx format). It does\n" +
        "  not belong next to the database, or it protects nothing - and overwriting\n" +
        "  one locks you out.\n" +
        "- Opening :: File › Open database, or File › Recently used. The database you\n" +
        "  had open last is offered at startup.\n" +
        "- Saving :: Changes only count once saved. With a database paired to\n" +
        "  OneDrive and immediate syncing on, saving uploads as well - the menu then\n" +
        "  says \"Save and sync\".\n" +
        "- Changing the master password :: File › Database settings › Security. That\n" +
        "  button takes effect at once, not with OK.\n" +
        "\n" +
        "# Entries and groups\n" +
        "The group tree on the left, the entries in the middle, the preview below. A\n" +
        "click selects, a double-click opens the entry for editing - on the URL it\n" +
        "opens that in the browser.\n" +
        "\n" +
        "- Creating :: A new entry appears in the selected group. The \"Group\" field\n" +
        "  in the edit window can still move it elsewhere.\n" +
        "- Moving :: Entries can be dragged onto a group in the tree, moved by\n" +
        "  right-click › \"Move to group\", or through that field in the edit window.\n" +
        "  Groups themselves drag the same way.\n" +
        "- Deleting :: With the recycle bin on (Database settings › Recycle bin),\n" +
        "  deleted things land there first and can be fetched back.\n" +
        "- History :: Every change puts a version aside. The \"History\" tab shows them\n" +
        "  and restores one - which is itself undoable, because the state before is\n" +
        "  saved first.\n" +
        "- Attachments :: The \"Advanced\" tab. Files then live **inside** the .kdbx\n" +
        "  and grow it accordingly.\n" +
        "- Expiry :: An entry can carry an expiry date. Expired ones are struck\n" +
        "  through in the list, and seven days ahead the preview says so.\n" +
        "- Tags :: The \"Tags\" field on \"General\", several of them separated by\n" +
        "  commas. The search finds them - including ones another program set - and\n" +
        "  the entry list has a column for them.\n" +
        "- Icon :: The button beside \"Title\" opens the standard icons the KeePass\n" +
        "  format defines; groups have the same button. Some look alike here, because\n" +
        "  the icon font does not tell them apart - what is stored is still the one\n" +
        "  picked, and in KeePass they are two different pictures.\n" +
        "\n" +
        "# Custom fields\n" +
        "Besides title, user name, password, URL and notes, an entry can carry fields\n" +
        "of your own - customer number, PIN, the person to ask.\n" +
        "\n" +
        "- Once per database :: The fields are defined under View › Custom fields and\n" +
        "  then apply to **every** entry. That is deliberate: if each entry brought\n" +
        "  its own, half a year later you would have \"Cust. no.\", \"Customer number\"\n" +
        "  and \"CustNo\" side by side.\n" +
        "- Protected :: A field can be marked protected. It is then masked like the\n" +
        "  password, and encrypted in the file.\n" +
        "- Renaming and removing :: Both act on every entry at once, and the dialog\n" +
        "  says beforehand how many are affected.\n" +
        "- In the list :: Custom fields can be shown as columns - right-click a\n" +
        "  column heading.\n" +
        "\n" +
        "# The entry list\n" +
        "- Columns :: Right-clicking the column headings shows and hides columns,\n" +
        "  custom fields included. Width and order are remembered.\n" +
        "- Passwords :: Masked by default. Right-click › \"Show password\" reveals one,\n" +
        "  Settings › Appearance reveals all. A visible password is coloured: letters,\n" +
        "  digits and symbols in different colours, so it can be read off without\n" +
        "  guessing.\n" +
        "- Preview below :: Shows the selected entry. Double-clicking the user name,\n" +
        "  password, OTP or a custom field copies the value.\n" +
        "- Clipboard :: What you copy is cleared again after 15 seconds - but only if\n" +
        "  the clipboard still holds it. The delay can be changed in the settings.\n" +
        "\n" +
        "# Searching\n" +
        "- In the window :: The search box at the top searches titles, user names,\n" +
        "  URLs, notes and custom fields across the whole database. The \"Group\"\n" +
        "  column then says where a hit came from.\n" +
        "- Advanced search :: Lets you pick the fields one by one, match case,\n" +
        "  exclude expired entries and search with regular expressions.\n" +
        "- Tree :: Typing in the group tree jumps to the matching group.\n" +
        "\n" +
        "# Quick search\n" +
        "The shortcut opens a search box above every application - VelmeVan needs\n" +
        "neither to be in front nor to have its window open. It is the fastest way to\n" +
        "a password.\n" +
        "\n" +
        "- Hits :: Typing searches every unlocked database. Return types the hit into\n" +
        "  whichever application was in front before; the shortcuts beside it copy the\n" +
        "  user name, the password, the OTP, or open the URL.\n" +
        "- Show in the vault :: Its shortcut jumps from the result list to the entry\n" +
        "  in the vault window - for everything the flyout cannot do: history,\n" +
        "  attachments, custom fields.\n" +
        "- Actions :: Spell a keyword out and you get an action instead of a hit:\n" +
        "  \"generate\" for the generator, \"new\" for a new entry, \"sync\" for a sync,\n" +
        "  \"vault\", \"settings\", \"quit\". Spelled out - a prefix does not preselect\n" +
        "  them, or \"new\" would get in the way of searching for \"Newman\".\n" +
        "- Nothing found :: Then it offers \"… as a new entry\", with what you typed as\n" +
        "  the title. From searching to creating is one key.\n" +
        "- Choosing the group :: When creating, quick search asks where to. The group\n" +
        "  you used last is preselected, Return steps into subgroups, Esc steps back.\n" +
        "\n" +
        "# Generating passwords\n" +
        "The generator is in the edit window, under Tools, and on a system-wide\n" +
        "shortcut of its own - from there, OK puts the result straight on the\n" +
        "clipboard.\n" +
        "\n" +
        "- Character sets :: Upper case, lower case, digits, symbols, and the length.\n" +
        "- Excluding :: Single characters can be barred, look-alikes (0/O, 1/l/I) in\n" +
        "  one go, and repeats prevented.\n" +
        "- Patterns :: For passwords with a fixed shape. \"ulll\\-dddd\" means: an upper\n" +
        "  case letter, three lower case ones, a literal hyphen, four digits. It is\n" +
        "  KeePass's own pattern language.\n" +
        "- Quality :: Below the field stands how many bits of entropy the result\n" +
        "  carries - estimated the way KeePass estimates it, which also spots patterns\n" +
        "  and common words.\n" +
        "\n" +
        "# Auto-Type\n" +
        "Auto-Type types the user name and password into another program instead of\n" +
        "sending them through the clipboard.\n" +
        "\n" +
        "- How it runs :: VelmeVan remembers which application was in front, steps\n" +
        "  back and types there. From quick search that is the ordinary way.\n" +
        "- What it needs :: macOS has to allow VelmeVan to send keystrokes, under\n" +
        "  System Settings › Privacy & Security › Accessibility. Without that nothing\n" +
        "  happens - and VelmeVan says so.\n" +
        "- Your own sequence :: The edit window, \"Auto-Type\" tab. The default is user\n" +
        "  name, tab, password, return. An entry can also switch Auto-Type off\n" +
        "  entirely.\n" +
        "- Password only :: A shortcut of its own leaves the user name out - for\n" +
        "  fields that already hold it.\n" +
        "- From any window :: A system-wide shortcut reads the title of whichever\n" +
        "  window is in front and types the entry that belongs to it. Exactly one\n" +
        "  match happens without asking; several bring up the quick search; none\n" +
        "  types nothing at all. **Off by default** - switch it on under Settings ›\n" +
        "  Keyboard.\n" +
        "- Which window belongs to which entry :: The \"Auto-Type\" tab, list \"Window\n" +
        "  associations\". * stands for any text, //…// is a regular expression. With\n" +
        "  no association an entry matches any window whose title contains its own\n" +
        "  title.\n" +
        "\n" +
        "# One-time passwords (TOTP)\n" +
        "- Setting up :: The edit window, \"TOTP\" tab. Paste the raw Base32 secret\n" +
        "  there, or the whole otpauth:// address from the QR code.\n" +
        "- Showing :: The code runs along with a bar until it changes - in the editor,\n" +
        "  in the preview, in quick search, and in the \"OTP\" column when that is\n" +
        "  shown.\n" +
        "- Compatible :: Both usual spellings are read, KeePassXC's (an \"otp\" field)\n" +
        "  and KeePass 2's (\"TimeOtp-…\" fields). The first one is what gets written.\n" +
        "\n" +
        "# Security\n" +
        "- Auto-lock :: After five minutes without input VelmeVan locks every open\n" +
        "  database and asks for the master password again. The delay can be changed\n" +
        "  or switched off. A change that cannot be saved at that moment is backed up\n" +
        "  encrypted and comes back when you unlock.\n" +
        "- On system lock :: Lock the screen or put the Mac to sleep, and VelmeVan\n" +
        "  locks with it.\n" +
        "- Touch ID :: After the first successful unlock VelmeVan asks whether that\n" +
        "  database should open by fingerprint in future. The master password is then\n" +
        "  stored encrypted on this Mac; the key to it lives in the keychain.\n" +
        "  Revocable under Settings › Security.\n" +
        "- Windows Hello :: On Windows the same with Windows Hello - PIN, fingerprint\n" +
        "  or face, whichever is set up. The key is kept on this PC, bound to the\n" +
        "  Windows account. Unlike on macOS, enrolling a new fingerprint does not\n" +
        "  void the access there.\n" +
        "- What honestly goes with that :: While VelmeVan is only ad-hoc signed, the\n" +
        "  Touch ID prompt is a gate **in front of this application**, not a\n" +
        "  cryptographic binding to your fingerprint. Anyone able to swap files inside\n" +
        "  the app bundle gets past it. If the enrolled fingerprints change, VelmeVan\n" +
        "  drops the record and asks for the password again.\n" +
        "- Locking by hand :: File › Lock, or the menu bar icon.\n" +
        "\n" +
        "# Syncing with OneDrive\n" +
        "A database can be paired with a file in OneDrive, SharePoint or a Team.\n" +
        "Syncing is not uploading - both sides are merged.\n" +
        "\n" +
        "- Setting up :: File › With OneDrive, SharePoint or Teams. Signing in goes\n" +
        "  through Microsoft; the token lives in the keychain, not in the settings.\n" +
        "- Merging :: What changed on both sides is merged entry by entry, by\n" +
        "  modification time, with the history as a net - the same algorithm KeePass\n" +
        "  uses. Moves, renames and deletions travel along.\n" +
        "- Automatically :: On request VelmeVan syncs on every save and at a fixed\n" +
        "  interval besides. A locked database is never opened by itself for it.\n" +
        "- Without a cloud :: File › Merge pulls the changes out of a second .kdbx -\n" +
        "  from a USB stick, say, or a shared folder.\n" +
        "- Nextcloud :: File › Connect to Nextcloud. Enter the server and sign in in\n" +
        "  the browser, on the server's own page - VelmeVan only receives an app\n" +
        "  password for this device, kept in the keychain and revocable in Nextcloud\n" +
        "  under Security › Devices & sessions. From then on VelmeVan syncs as with\n" +
        "  OneDrive; the Nextcloud client is not needed for it.\n" +
        "- Shared folder :: If the .kdbx sits in Nextcloud, Dropbox or on a share a\n" +
        "  second computer writes to, VelmeVan takes in that computer's changes\n" +
        "  within seconds and merges them before every save - nothing is overwritten.\n" +
        "- Own server :: The menu item is there already; the thing behind it is not\n" +
        "  built yet.\n" +
        "\n" +
        "# Keyboard shortcuts\n" +
        "Every shortcut in this list can be rebound under Settings › Keyboard. What\n" +
        "stands here is what is in force.\n" +
        "\n" +
        "@shortcuts\n" +
        "\n" +
        "# Appearance and language\n" +
        "- Appearance :: Settings › Appearance. Light, dark or as the system does it,\n" +
        "  plus several colour schemes. Glass, Signal and Systemhaus are always dark,\n" +
        "  Windows Classic is always light; only „Windows\" follows the choice.\n" +
        "- Language :: German and English, or as the system does it. A change takes\n" +
        "  effect after a restart, which VelmeVan offers to do itself.\n" +
        "- In the menu bar :: VelmeVan lives on after the window is closed and comes\n" +
        "  back from the icon at the top right. On request it starts with you at\n" +
        "  login.\n" +
        "\n" +
        "# Updates\n" +
        "- Checking :: VelmeVan › Check for updates. At startup it happens by itself\n" +
        "  if you want, at most once a day.\n" +
        "- What gets checked :: The announcement is signed and carries the package's\n" +
        "  checksum; nothing is downloaded until the signature holds, and nothing\n" +
        "  installed until the checksum matches.\n" +
        "- Going back :: If an update goes wrong, Settings › Advanced restores the\n" +
        "  previous version.\n" +
        "- On Windows :: Check from Settings › Advanced or Help › About VelmeVan. If\n" +
        "  VelmeVan lives in C:\\Program Files, Windows asks for administrator rights\n" +
        "  before the swap; decline, and the running version stays.\n" +
        "\n" +
        "# What VelmeVan cannot do\n" +
        "So that nobody goes looking:\n" +
        "\n" +
        "- Import :: There is no way in from other password managers yet - neither\n" +
        "  CSV nor KeePass's XML export. An existing .kdbx, on the other hand, simply\n" +
        "  opens, with no import at all.\n" +
        "- Browsers :: No extension for Safari, Chrome or Firefox. Auto-Type and quick\n" +
        "  search stand in for one.\n" +
        "- Custom icons :: The icons built into the KeePass format can be shown and\n" +
        "  picked; custom PNG icons out of someone else's file cannot.\n" +
        "- Other systems :: macOS and Windows, no Linux. On Windows, Windows Hello is a\n" +
        "  prompt in front of VelmeVan and not yet bound to the TPM.\n" +
        "- Plugins :: KeePass plugins do not run in VelmeVan.";
}
