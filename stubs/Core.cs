// Replacement for the core library the skills mod depends on (the miteren.cyribex.core plugin, namespace
// CyriBex.Core): only the members the mod calls, written from how it calls them.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace CyriBex.Core
{
    public class Setting<T> { }
    public class SettingsPage { }
    public class ServerPresence { }
    public enum Stat { }
}
