using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Pigeon.Movement;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HidePlayerExplosions.Tests;

// The plug-in is loaded once, as BepInEx loads it, into the stand-in game: Harmony's patches last for the whole run.
public class JobTests
{
    /// <summary>
    /// Static, so every test runs in the one scene the constructor builds.
    /// </summary>
    private static readonly GameManager game;
    private static readonly Player player;

    static JobTests()
    {
        new GameObject("BepInEx manager").AddComponent<Plugin>();
        var scene = new GameObject("game");
        scene.AddComponent<Global>();
        game = scene.AddComponent<GameManager>();
        player = scene.AddComponent<Player>();
    }

    /// <summary>
    /// Passing true includes inactive children, so the array length counts every renderer on the
    /// effect, hidden or not.
    /// </summary>
    private static bool[] Renderers(BurstEffect effect) => effect.GetComponentsInChildren<Renderer>(true).Select(renderer => renderer.enabled).ToArray();

    // Stops every effect, plays the game's calls, and names each effect then playing with how many of its renderers are on.
    private static string Play(Action play)
    {
        // Stopping everything first means only effects started by the call below count as playing,
        // so effects left over from earlier tests drop out.
        BurstEffect.spawned.ForEach(effect => effect.Stop());
        play();
        // The null test drops destroyed effects, and Order sorts the entries so the expected
        // strings do not depend on spawn order.
        return string.Join(", ", BurstEffect.spawned.Where(effect => effect != null && effect.isPlaying)
            .Select(effect => $"{effect.name} {Renderers(effect).Count(on => on)}/{Renderers(effect).Length}").Order());
    }

    [Fact]
    public void LoadPatchesTheGame()
    {
        // Only patches owned by "hideplayerexplosions" count; with ordinal order,
        // "get_DefaultExplosionEffect" sorts last because lowercase letters come after uppercase.
        var patched = Harmony.GetAllPatchedMethods().Where(method => Harmony.GetPatchInfo(method).Owners.Contains("hideplayerexplosions"));
        Assert.Equal(
            ["Damage", "Detonate", "GetExplosionEffect", "Play", "Spawn", "SpawnExplosion", "SpawnExplosionVisual", "SpawnExplosionVisualFirstPerson", "get_DefaultExplosionEffect"],
            patched.Select(method => method.Name).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void HidesThePlayersExplosions()
    {
        var gear = new Gear { player = player };
        // The player's fire explosion shows 0/3, all renderers off, while the hit spark keeps its
        // single renderer on.
        Assert.Equal("fire explosion 0/3, hit spark 1/1", Play(() => game.SpawnExplosion(0, 1, player)));
        Assert.Equal("fire explosion 0/3, hit spark 1/1", Play(() => game.SpawnExplosion(0, 1, gear)));
        Assert.Equal("fire explosion 0/3, hit spark 1/1", Play(() => game.SpawnExplosion(0, 1, new Turret { player = player })));
        Assert.Equal("fire explosion 0/3", Play(() => new RocketSalvoBullet { firedBy = gear }.Detonate()));
        Assert.Equal("fire first-person explosion 0/2", Play(() => game.SpawnExplosionVisualFirstPerson(0)));
        Assert.Equal("fire first-person explosion 0/2", Play(() => game.SpawnExplosionVisual(0, true)));
    }

    [Fact]
    public void OthersEffectsStayVisible()
    {
        Assert.Equal("fire explosion 2/3, hit spark 1/1", Play(() => game.SpawnExplosion(0, 1, new Enemy())));
        Assert.Equal("fire explosion 2/3, hit spark 1/1", Play(() => game.SpawnExplosion(0, 1, new Turret())));
        // This call yields two fire explosions, one fully hidden and one at 2/3, so both cases
        // appear in one result.
        Assert.Equal("fire explosion 0/3, fire explosion 2/3, hit spark 1/1", Play(() => game.SpawnExplosion(0, 10, player, new Enemy())));
    }

    [Fact]
    public void ReusedEffectsShowOnlyForOthers()
    {
        Play(() => new RocketSalvoBullet { firedBy = player }.Detonate());
        var blast = BurstEffect.spawned.Single(effect => effect != null && effect.isPlaying);
        blast.Stop();
        // Replaying a stopped effect leaves its renderers off, so a restart does not bring the
        // player's blast back.
        blast.Play();
        Assert.Equal([false, false, false], Renderers(blast));
        // When a non-player explosion plays the same effect again, it shows as [true, true,
        // false], matching the 2/3 that others' blasts get.
        Play(() => game.SpawnExplosion(0, 1, new Turret()));
        Assert.Equal([true, true, false], Renderers(blast));
    }

    [Fact]
    public void SceneLoadDropsDestroyedEffects()
    {
        // Both fields are private statics on Plugin, so reflection is the only way to reach them.
        var hider = (Hider<BurstEffect, Renderer>)AccessTools.Field(typeof(Plugin), "hider").GetValue(null);
        var hiddenAtSpawn = (HashSet<BurstEffect>)AccessTools.Field(typeof(Plugin), "hiddenAtSpawn").GetValue(null);
        Play(() => game.SpawnExplosion(0, 1, player));
        Assert.NotEmpty(hiddenAtSpawn);
        BurstEffect.spawned.ForEach(UnityEngine.Object.Destroy);
        SceneManager.LoadScene("next");
        // Destroying the effects and then loading a scene must leave the hider and the spawn set
        // empty.
        Assert.Equal(0, hider.Count);
        Assert.Empty(hiddenAtSpawn);
    }
}
