/*
 * Declares the preset choice used by Opt.Read and a three-way Recovery enum.
 */
using HarmonyLib;
using UnityEngine;

namespace RalneLin.ResponsiveMelee
{
    internal enum Mode { Arcade, Refined }
    internal enum Recovery { Swing, Roll, GuardRelease }
}
