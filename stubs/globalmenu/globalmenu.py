#!/usr/bin/python3
# Stands in for the desktop's global menu bar (KDE/Unity/XFCE applet): on Linux the program's menu bar is a
# NativeMenu that Avalonia exports over D-Bus (com.canonical.dbusmenu) to whoever owns
# com.canonical.AppMenu.Registrar. Needs Debian's python3-dbus and python3-gi and a session bus
# (dbus-run-session).
#   globalmenu.py serve            own the registrar; windows that register are kept in $GLOBALMENU_STATE
#   globalmenu.py list             print the menu tree of the last registered window
#   globalmenu.py click "File/Save as..."   click the item with these labels (underscores and case ignored)
import json, os, sys
import dbus, dbus.service

STATE = os.environ.get("GLOBALMENU_STATE", "/tmp/globalmenu-%d.json" % os.getuid())


class Registrar(dbus.service.Object):
    def __init__(self, bus):
        super().__init__(bus, "/com/canonical/AppMenu/Registrar")
        self.windows = {}

    def save(self):
        with open(STATE, "w") as f:
            json.dump(self.windows, f)

    @dbus.service.method("com.canonical.AppMenu.Registrar", in_signature="uo", sender_keyword="sender")
    def RegisterWindow(self, window_id, path, sender=None):
        self.windows[str(window_id)] = [sender, str(path), len(self.windows)]
        self.save()

    @dbus.service.method("com.canonical.AppMenu.Registrar", in_signature="u")
    def UnregisterWindow(self, window_id):
        self.windows.pop(str(window_id), None)
        self.save()

    @dbus.service.method("com.canonical.AppMenu.Registrar", in_signature="u", out_signature="so")
    def GetMenuForWindow(self, window_id):
        sender, path, _ = self.windows[str(window_id)]
        return sender, path


def menu():
    with open(STATE) as f:
        windows = json.load(f)
    sender, path, _ = max(windows.values(), key=lambda w: w[2])
    return dbus.Interface(dbus.SessionBus().get_object(sender, path), "com.canonical.dbusmenu")


def layout(m, item_id=0):
    m.AboutToShow(item_id)
    _, (iid, props, children) = m.GetLayout(item_id, 1, [])
    return [(int(c[0]), str(c[1].get("label", "")).replace("_", ""), bool(c[1].get("enabled", True)),
             bool(c[1].get("visible", True)), str(c[1].get("children-display", ""))) for c in children]


def show(m, item_id=0, depth=0):
    for cid, label, enabled, visible, kids in layout(m, item_id):
        if label and visible:
            print("  " * depth + label + ("" if enabled else "  (disabled)"))
        if kids == "submenu":
            show(m, cid, depth + 1)


def click(m, labels):
    item_id = 0
    for label in labels.split("/"):
        found = [c for c in layout(m, item_id) if c[1].lower() == label.lower()]
        if not found:
            sys.exit("no item %r among %r" % (label, [c[1] for c in layout(m, item_id)]))
        item_id = found[0][0]
    m.Event(item_id, "clicked", dbus.Int32(0, variant_level=1), dbus.UInt32(0))


if __name__ == "__main__":
    if sys.argv[1] == "serve":
        from dbus.mainloop.glib import DBusGMainLoop
        from gi.repository import GLib
        DBusGMainLoop(set_as_default=True)
        bus = dbus.SessionBus()
        name = dbus.service.BusName("com.canonical.AppMenu.Registrar", bus)
        registrar = Registrar(bus)
        registrar.save()
        GLib.MainLoop().run()
    elif sys.argv[1] == "list":
        show(menu())
    else:
        click(menu(), sys.argv[2])
