// Stand-in for the game's own classes that the skills mod touches: only the members it calls, with
// just enough behaviour that the mod's code runs through them. Members private in the game are public here.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour { }
public class Humanoid : Character { }
public class Player : Humanoid { }
public class StatusEffect : ScriptableObject { }
public class SE_Stats : StatusEffect { }
public class SEMan { }
public class HitData { }
public class Attack { }
public class ItemDrop : MonoBehaviour { }
public class Fish : MonoBehaviour { }
public class FishingFloat : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class Tameable : MonoBehaviour { }
public class RuneStone : MonoBehaviour { }
public class ItemStand : MonoBehaviour { }
public class CookingStation : MonoBehaviour { }
public class StoreGui : MonoBehaviour { }
public class Hud : MonoBehaviour { }
public class ZNet : MonoBehaviour { }
public class ZNetScene : MonoBehaviour { }
public class ZNetView : MonoBehaviour { }
public class ObjectDB : MonoBehaviour { }
public class Raven : MonoBehaviour { }
public class DreamTexts : MonoBehaviour { }
public class ZoneSystem : MonoBehaviour { }
public class Heightmap : MonoBehaviour { }
public class WeakSpot : MonoBehaviour { }
public class DropTable { }
public class ZDO { }
public struct ZDOID { }
public class ZDOMan { }
public class ZRoutedRpc { }
public class ZPackage { }
public class ZRpc { }
public class PlayerProfile { }
public enum PlayerStatType { }
public class Localization { }
