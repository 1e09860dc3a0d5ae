#!/usr/bin/python3
# The logind stand-in's service (see start.sh): org.freedesktop.login1 with seat0 and its
# ActiveSession, the sessions' Name, and Manager.ActivateSession to switch the active session.
import sys

import dbus
import dbus.service
import dbus.mainloop.glib
from gi.repository import GLib

ROOT = "/org/freedesktop/login1"
SEAT = "org.freedesktop.login1.Seat"
SESSION = "org.freedesktop.login1.Session"
MANAGER = "org.freedesktop.login1.Manager"
PROPERTIES = "org.freedesktop.DBus.Properties"


class Session(dbus.service.Object):
    def __init__(self, bus, session_id, user):
        self.id, self.user, self.path = session_id, user, f"{ROOT}/session/{session_id}"
        super().__init__(bus, self.path)

    @dbus.service.method(PROPERTIES, in_signature="ss", out_signature="v")
    def Get(self, interface, name):
        return self.GetAll(interface)[name]

    @dbus.service.method(PROPERTIES, in_signature="s", out_signature="a{sv}")
    def GetAll(self, interface):
        return {"Name": dbus.String(self.user), "Id": dbus.String(self.id)}


class Seat(dbus.service.Object):
    def __init__(self, bus, session):
        self.active = session
        super().__init__(bus, f"{ROOT}/seat/seat0")

    def active_session(self):
        return dbus.Struct((self.active.id, dbus.ObjectPath(self.active.path)), signature="so")

    @dbus.service.method(PROPERTIES, in_signature="ss", out_signature="v")
    def Get(self, interface, name):
        return self.GetAll(interface)[name]

    @dbus.service.method(PROPERTIES, in_signature="s", out_signature="a{sv}")
    def GetAll(self, interface):
        return {"ActiveSession": self.active_session(), "Id": dbus.String("seat0")}

    @dbus.service.signal(PROPERTIES, signature="sa{sv}as")
    def PropertiesChanged(self, interface, changed, invalidated):
        pass

    def activate(self, session):
        self.active = session
        self.PropertiesChanged(SEAT, {"ActiveSession": self.active_session()}, [])


class Manager(dbus.service.Object):
    def __init__(self, bus, seat, sessions):
        self.seat, self.sessions = seat, sessions
        super().__init__(bus, ROOT)

    @dbus.service.method(MANAGER, in_signature="s")
    def ActivateSession(self, session_id):
        self.seat.activate(self.sessions[session_id])


dbus.mainloop.glib.DBusGMainLoop(set_as_default=True)
bus = dbus.SystemBus()
name = dbus.service.BusName("org.freedesktop.login1", bus)
sessions = {}
for argument in sys.argv[1:]:
    session_id, user = argument.split("=", 1)
    sessions[session_id] = Session(bus, session_id, user)
seat = Seat(bus, next(iter(sessions.values())))
manager = Manager(bus, seat, sessions)
GLib.MainLoop().run()
