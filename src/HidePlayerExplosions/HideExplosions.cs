using System;
using System.Collections.Generic;
using System.Linq;

namespace HidePlayerExplosions;

/// <summary>
/// Keeps, per effect, the parts it turned off, so Show turns on only those and leaves parts that
/// were already off as they were.
/// </summary>
internal sealed class Hider<TEffect, TPart>(Func<TEffect, TPart[]> partsOf, Func<TPart, bool> isOn, Action<TPart, bool> turn)
{
    private readonly Dictionary<TEffect, TPart[]> parts = [];
    private readonly Dictionary<TEffect, List<TPart>> turnedOff = [];

    public int Count => turnedOff.Count;

    public void Hide(TEffect effect)
    {
        if (!parts.TryGetValue(effect, out var found))
        {
            // Parts are read once per effect and cached; parts added to the effect later are not
            // seen.
            parts[effect] = found = partsOf(effect);
        }
        if (!turnedOff.TryGetValue(effect, out var turned))
        {
            turnedOff[effect] = turned = [];
        }
        foreach (var part in found)
        {
            // Parts already off are skipped, so hiding twice never records a part twice and Show
            // never turns on a part the game had turned off.
            if (isOn(part))
            {
                turn(part, false);
                turned.Add(part);
            }
        }
    }

    public bool Show(TEffect effect)
    {
        if (!turnedOff.TryGetValue(effect, out var turned))
        {
            return false;
        }
        // Removed before parts are turned on; the cached part array stays, so a later Hide reuses
        // it.
        turnedOff.Remove(effect);
        foreach (var part in turned)
        {
            turn(part, true);
        }
        return true;
    }

    public void Forget(Func<TEffect, bool> gone)
    {
        // Copied to a list first because the dictionaries are changed inside the loop.
        foreach (var effect in parts.Keys.Where(gone).ToList())
        {
            parts.Remove(effect);
            turnedOff.Remove(effect);
        }
    }
}

// Rules for telling whether an explosion is the player's, kept apart from the game so they can be read on their own.
internal static class ExplosionRules
{
    /// <summary>
    /// Both are negative so they never clash with a parameter index, which is zero or more.
    /// </summary>
    public const int Never = -2, Always = -1;

    public static int VisualRule(string methodName, string[] parameterNames)
    {
        // Overloads named as first person or client switching always count; others by their firstPerson parameter, if any.
        if (methodName.Contains("FirstPerson") || methodName.Contains("ClientSwitch"))
        {
            return Always;
        }
        for (var index = 0; index < parameterNames.Length; index++)
        {
            if (parameterNames[index] == "firstPerson")
            {
                return index;
            }
        }
        return Never;
    }

    // Whether the source, its base source, or any of its parent sources up to maxDepth links is one of the player's.
    public static bool LeadsToPlayer<T>(T source, Func<T, bool> isPlayers, Func<T, T> baseOf, Func<T, T> parentOf, int maxDepth = 8)
        where T : class
    {
        // maxDepth caps the walk so a parent chain that loops back on itself still ends; with the
        // default 8, at most 8 sources and their bases are checked.
        for (var depth = 0; source != null && depth < maxDepth; source = parentOf(source), depth++)
        {
            if (isPlayers(source))
            {
                return true;
            }
            var sourceBase = baseOf(source);
            if (sourceBase != null && isPlayers(sourceBase))
            {
                return true;
            }
        }
        return false;
    }

    public static Maker EnterSourced(bool playerMade) => playerMade ? Maker.Player : Maker.Other;

    /// <summary>
    /// Only an Unknown maker is changed, so a maker already set by a sourced spawn or a target
    /// stays.
    /// </summary>
    public static Maker EnterVisual(Maker current, bool playerVisual) => current == Maker.Unknown && playerVisual ? Maker.Player : current;

    public static Maker EnterTarget(Maker current) => Maker.Other;
}
