using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Pigeon.Movement;
using UnityEngine;
using UnityEngine.SceneManagement;
using XpScaling;

namespace HidePlayerExplosions;

// Who made the explosion that is being spawned right now, as far as the patched game methods can tell.
internal enum Maker
{
    Unknown,
    Player,
    Other
}

[MycoMod(null, ModFlags.IsClientSide)]
[BepInPlugin("hideplayerexplosions", "HidePlayerExplosions", "0.1.3")]
[BepInProcess("Mycopunk.exe")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Set by each patched method's Prefix and put back by its Finalizer, so nested game calls see
    /// the innermost maker and the outer one returns after.
    /// </summary>
    private static Maker maker;

    private void Awake()
    {
        // The patch classes are applied in this order; if any one throws, PatchGroup undoes all of
        // them and the scene hook below is never added.
        var applied = PatchGroup.TryApply(
            "hideplayerexplosions", Logger.LogError,
            typeof(SourcedExplosionPatch),
            typeof(RocketPatch),
            typeof(TargetDamagePatch),
            typeof(OwnedVisualPatch),
            typeof(FirstPersonFlagPatch),
            typeof(ExplosionPrefabPatch),
            typeof(BurstEffectSpawnPatch),
            typeof(BurstEffectPlayPatch));

        if (applied)
        {
            // Hooked only when every patch went in, since with nothing patched the lists never
            // fill.
            SceneManager.sceneLoaded += (_, _) => ForgetDestroyed();
        }
    }

    // Effects destroyed with a scene still sit in these lists as Unity's fake null, so they are dropped on every scene load.
    private static void ForgetDestroyed()
    {
        hider.Forget(effect => effect == null);
        hiddenAtSpawn.RemoveWhere(effect => effect == null);
    }

    // Whether a source is the player, their gear or a turret that belongs to a player.
    private static bool IsPlayers(IDamageSource source)
    {
        // A turret counts only while it has a player; one with a null player is treated as anyone
        // else's.
        return source is Player or IGear || source is Turret turret && turret.player != null;
    }

    private static bool IsPlayerMade(IDamageSource source)
    {
        try
        {
            // Any exception while walking the source chain counts as not the player's, so a broken
            // chain shows the explosion rather than stopping the spawn.
            return ExplosionRules.LeadsToPlayer(source, isPlayers, baseOf, parentOf);
        }
        catch (Exception)
        {
            return false;
        }
    }

    // Whether the explosion prefabs of the status effects have been listed yet. They are listed on the first explosion the
    // player makes, when the game's global data exists.
    private static bool listedElementPrefabs;

    private static void ListElementPrefabs()
    {
        var global = Global.Instance;
        if (global == null || global.statusEffects == null)
        {
            return;
        }
        // Set only once global data exists, so a call made too early is retried on the next player
        // explosion.
        listedElementPrefabs = true;
        foreach (var element in global.statusEffects)
        {
            if (element == null)
            {
                continue;
            }
            Remember(element.explosionEffect);
            Remember(element.minimalExplosionEffect);
            Remember(element.firstPersonExplosionEffect);
        }
    }

    /// <summary>
    /// Filled both from status effects and from every prefab the game's explosion lookups return;
    /// HideOrShow hides only effects spawned from a prefab in this set.
    /// </summary>
    private static readonly HashSet<BurstEffect> explosionPrefabs = [];

    internal static void Remember(BurstEffect? prefab)
    {
        if (prefab != null)
        {
            explosionPrefabs.Add(prefab);
        }
    }

    // The renderers of explosions being hidden, so that turning one back on puts exactly the renderers it turned off back.
    private static readonly Hider<BurstEffect, Renderer> hider = new(
        effect => effect.GetComponentsInChildren<Renderer>(true),
        renderer => renderer != null && renderer.enabled,
        (renderer, on) =>
        {
            if (renderer != null)
            {
                renderer.enabled = on;
            }
        });

    // Explosions hidden as they were created, so that HideOrShow can tell those apart from ones that were only started again.
    private static readonly HashSet<BurstEffect> hiddenAtSpawn = [];

    private static void HideOrShow(BurstEffect? prefab, BurstEffect? effect, bool atSpawn)
    {
        // A player maker alone is not enough: the prefab must also be a known explosion prefab, so
        // other effects spawned during a player's explosion still show.
        var player = maker == Maker.Player;

        // Nothing to hide and nothing hidden.
        if (!player && hider.Count == 0)
        {
            return;
        }
        if (effect == null)
        {
            return;
        }

        if (player)
        {
            if (!listedElementPrefabs)
            {
                ListElementPrefabs();
            }
            // A null prefab, as when a started effect has none, never counts as the player's.
            player = prefab != null && explosionPrefabs.Contains(prefab);
        }

        if (player)
        {
            hider.Hide(effect);
            if (atSpawn)
            {
                hiddenAtSpawn.Add(effect);
            }
        }
        else if (!atSpawn && hiddenAtSpawn.Contains(effect))
        {
            // An explosion hidden when it was spawned stays hidden when it is only started again.
            return;
        }
        else
        {
            // Effects are reused, so an effect once hidden for the player is shown again when it
            // is spawned or started for someone else.
            hider.Show(effect);
            hiddenAtSpawn.Remove(effect);
        }
    }

    // A patched method leaves the maker the way it found it on entry.
    private static void Restore(Maker? saved)
    {
        // A null saved value means the Prefix did not run to its end, and the maker is left as it
        // is.
        if (saved is { } restored)
        {
            maker = restored;
        }
    }

    private static List<MethodBase> Found(IEnumerable<MethodBase> methods, string what)
    {
        var found = methods.ToList();
        // An empty target list would patch nothing and raise no error, so this throws to make
        // PatchGroup turn the mod off.
        if (found.Count == 0)
        {
            // A rename in a game update would otherwise stop this silently, so name what went missing.
            throw new MissingMethodException($"no {what} found in the game");
        }
        return found;
    }

    // Every SpawnExplosionVisual overload, read from the game rather than written out here, picked by how it says whether the
    // explosion is first person.
    private static IEnumerable<MethodBase> VisualMethods(Func<int, bool> rule)
    {
        // VisualRule returns Always, Never or a parameter index; callers pick overloads by that
        // value.
        return AccessTools.GetDeclaredMethods(typeof(GameManager))
            .Where(m => m.Name.StartsWith("SpawnExplosionVisual")
                && rule(ExplosionRules.VisualRule(m.Name, m.GetParameters().Select(p => p.Name).ToArray())));
    }

    private static IEnumerable<Type> BurstEffectTypes()
    {
        return AccessTools.GetTypesFromAssembly(typeof(BurstEffect).Assembly).Where(typeof(BurstEffect).IsAssignableFrom);
    }

    private static readonly Func<IDamageSource, bool> isPlayers = IsPlayers;
    private static readonly Func<IDamageSource, IDamageSource> baseOf = source => source.BaseSource;
    private static readonly Func<IDamageSource, IDamageSource> parentOf = source => source.ParentSource;

    // An explosion spawned with a damage source is the player's when that source leads back to the player.
    [HarmonyPatch]
    private static class SourcedExplosionPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Plugin.Found(
                AccessTools.GetDeclaredMethods(typeof(GameManager))
                    .Where(m => m.Name.StartsWith("SpawnExplosion")
                        && m.GetParameters().Any(p => p.Name == "source" && p.ParameterType == typeof(IDamageSource))),
                "sourced explosion methods");
        }

        private static void Prefix(IDamageSource source, out Maker? __state)
        {
            __state = Plugin.maker;
            // A sourced spawn decides the maker outright, overriding any maker set by an outer
            // call.
            Plugin.maker = ExplosionRules.EnterSourced(IsPlayerMade(source));
        }

        private static void Finalizer(Maker? __state) => Plugin.Restore(__state);
    }

    [HarmonyPatch(typeof(RocketSalvoBullet), nameof(RocketSalvoBullet.Detonate))]
    private static class RocketPatch
    {
        // The explosion a rocket detonates into is the player's when the rocket itself leads back to the player.
        private static void Prefix(RocketSalvoBullet __instance, out Maker? __state)
        {
            __state = Plugin.maker;
            Plugin.maker = ExplosionRules.EnterSourced(Plugin.IsPlayerMade(__instance));
        }

        private static void Finalizer(Maker? __state) => Plugin.Restore(__state);
    }

    // Every Damage method of every target that takes a damage source, found rather than listed by hand. While a target is being
    // damaged, an explosion is taken as someone else's.
    [HarmonyPatch]
    private static class TargetDamagePatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Plugin.Found(Find(), "target Damage methods");
        }

        private static IEnumerable<MethodBase> Find()
        {
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(ITarget).Assembly))
            {
                if (!type.IsClass || !typeof(ITarget).IsAssignableFrom(type))
                {
                    continue;
                }
                foreach (var method in AccessTools.GetDeclaredMethods(type))
                {
                    // Names ending in ".Damage" catch explicit interface implementations, whose
                    // method names carry the interface name.
                    if (method.IsStatic || method.IsAbstract || method.IsGenericMethod
                        || (method.Name != nameof(ITarget.Damage) && !method.Name.EndsWith($".{nameof(ITarget.Damage)}"))
                        || !method.GetParameters().Any(p => p.ParameterType == typeof(IDamageSource)))
                    {
                        continue;
                    }
                    yield return method;
                }
            }
        }

        private static void Prefix(out Maker? __state)
        {
            __state = Plugin.maker;
            // Damage dealt by a player explosion can set off another explosion, such as a target
            // blowing up; setting Other keeps that one showing unless a nested patch
            // decides otherwise.
            Plugin.maker = ExplosionRules.EnterTarget(Plugin.maker);
        }

        private static void Finalizer(Maker? __state) => Plugin.Restore(__state);
    }

    // The explosion visuals named as first person or client switching are the player's, unless a maker is already known.
    [HarmonyPatch]
    private static class OwnedVisualPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Plugin.Found(Plugin.VisualMethods(rule => rule == ExplosionRules.Always), "owner-switching explosion methods");
        }

        private static void Prefix(out Maker? __state)
        {
            __state = Plugin.maker;
            Plugin.maker = ExplosionRules.EnterVisual(Plugin.maker, true);
        }

        private static void Finalizer(Maker? __state) => Plugin.Restore(__state);
    }

    // The explosion visuals with a firstPerson flag are the player's when the flag is set, unless a maker is already known.
    [HarmonyPatch]
    private static class FirstPersonFlagPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Rule values of zero or more are parameter indexes, so this picks only overloads that
            // have a firstPerson parameter.
            return Plugin.Found(Plugin.VisualMethods(rule => rule >= 0), "first-person explosion methods");
        }

        private static void Prefix(bool firstPerson, out Maker? __state)
        {
            __state = Plugin.maker;
            Plugin.maker = ExplosionRules.EnterVisual(Plugin.maker, firstPerson);
        }

        private static void Finalizer(Maker? __state) => Plugin.Restore(__state);
    }

    // Noting every explosion prefab that is looked up, which is what HideOrShow checks an effect's prefab against.
    [HarmonyPatch]
    private static class ExplosionPrefabPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Plugin.Found(AccessTools.GetDeclaredMethods(typeof(Global))
                .Where(m => m.ReturnType == typeof(BurstEffect) && m.Name is "GetExplosionEffect" or "get_DefaultExplosionEffect"),
                "explosion effect lookups");
        }

        private static void Postfix(BurstEffect? __result) => Plugin.Remember(__result);
    }

    // Every effect the game spawns from a prefab.
    [HarmonyPatch]
    private static class BurstEffectSpawnPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Plugin.Found(Find(), "effect spawn methods");
        }

        // Only statics that take a burst effect first and return one: the spawn methods take the prefab first.
        private static IEnumerable<MethodBase> Find()
        {
            foreach (var type in Plugin.BurstEffectTypes())
            {
                foreach (var method in AccessTools.GetDeclaredMethods(type))
                {
                    var parameters = method.GetParameters();
                    // Only the first parameter is checked, so any static that takes and returns a
                    // burst effect is taken as a spawn method.
                    if (method.IsStatic && !method.IsGenericMethod && typeof(BurstEffect).IsAssignableFrom(method.ReturnType)
                        && parameters.Length > 0 && typeof(BurstEffect).IsAssignableFrom(parameters[0].ParameterType))
                    {
                        yield return method;
                    }
                }
            }
        }

        /// <summary>
        /// __0 is the first argument, the prefab, by Harmony's positional naming.
        /// </summary>
        private static void Postfix(BurstEffect? __0, BurstEffect? __result)
        {
            Plugin.HideOrShow(__0, __result, true);
        }
    }

    // Every effect's own Play, for effects that are started again rather than spawned.
    [HarmonyPatch]
    private static class BurstEffectPlayPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Plugin.Found(Find(), "effect Play methods");
        }

        private static IEnumerable<MethodBase> Find()
        {
            foreach (var type in Plugin.BurstEffectTypes())
            {
                foreach (var method in AccessTools.GetDeclaredMethods(type))
                {
                    if (!method.IsStatic && !method.IsAbstract && !method.IsGenericMethod && method.Name == "Play")
                    {
                        yield return method;
                    }
                }
            }
        }

        private static void Prefix(BurstEffect __instance, out bool __state)
        {
            // Recorded before Play so only a start from stopped counts; Play on an effect already
            // playing leaves its hidden state alone.
            __state = __instance.isPlaying;
        }

        private static void Postfix(BurstEffect __instance, bool __state)
        {
            if (!__state)
            {
                Plugin.HideOrShow(__instance.prefab, __instance, false);
            }
        }
    }
}
