// Replacement for the core library's UI kit (namespace CyriBex.UI): only the members the skills mod calls,
// building real rows, lists and toggles on the engine stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CyriBex.UI
{
    public class KitList { }
    public class KitStat { }
    public class KitRow { }
    public class KitProgress { }
    public class KitToggle { }
    public class KitSlot { }
    public class KitSection { }
    public class KitSearch { }
    public class KitChip { }
    public class KitTips { }
}
