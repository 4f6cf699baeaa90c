using BepInEx;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.Equipment
{
}
