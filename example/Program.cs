// Plays the host's part on the stand-ins in stubs/: loads the plug-in as BepInEx does, sets the game up, then plays
// the events named on the command line and prints the live effects after each.
using System;
using System.Collections.Generic;
using System.Linq;
using HidePlayerExplosions;
using Pigeon.Movement;
using UnityEngine;
using UnityEngine.SceneManagement;

// The plug-in is created before any game object, so whatever it sets up when added is in place
// before the manager and player appear.
new GameObject("BepInEx manager").AddComponent<Plugin>();
var scene = new GameObject("game");
scene.AddComponent<Global>();
var game = scene.AddComponent<GameManager>();
var player = scene.AddComponent<Player>();
// Gear and turret are tied to the player, so their blasts count as the player's, while
// "loneturret" and "enemy" use fresh objects with no player.
var gear = new Gear { player = player };
var turret = new Turret { player = player };

// Unity's overloaded == makes destroyed objects equal null, so this drops effects that spawned
// still lists after "scene".
List<BurstEffect> Live() => BurstEffect.spawned.Where(effect => effect != null).ToList();

var events = new Dictionary<string, Action>
{
    ["player"] = () => game.SpawnExplosion(0, 1, player),
    ["gear"] = () => game.SpawnExplosion(0, 1, gear),
    ["rocket"] = () => new RocketSalvoBullet { firedBy = gear }.Detonate(),
    ["turret"] = () => game.SpawnExplosion(0, 1, turret),
    ["loneturret"] = () => game.SpawnExplosion(0, 1, new Turret()),
    ["enemy"] = () => game.SpawnExplosion(0, 1, new Enemy()),
    ["kill"] = () => game.SpawnExplosion(0, 10, player, new Enemy()),
    ["firstperson"] = () => game.SpawnExplosionVisualFirstPerson(0),
    ["stop"] = () => Live().ForEach(effect => effect.Stop()),
    ["play"] = () => Live().Where(effect => !effect.isPlaying).ToList().ForEach(effect => effect.Play()),
    ["scene"] = () =>
    {
        // The effects are destroyed before the scene load, which is the order the scene-load test
        // uses.
        Live().ForEach(UnityEngine.Object.Destroy);
        SceneManager.LoadScene("next");
    },
};

foreach (var name in args)
{
    // An unknown word is reported and skipped, so the events after it still play.
    if (!events.TryGetValue(name, out var play))
    {
        Console.WriteLine($"{name}: unknown event, skipped");
        continue;
    }
    play();
    Console.WriteLine($"{name}: " + string.Join(", ", Live().Select(effect =>
    {
        // Passing true includes inactive children, so an effect with all three renderers off
        // prints as "fire explosion 0/3".
        var renderers = effect.GetComponentsInChildren<Renderer>(true);
        return $"{effect.prefab.name}{(effect.isPlaying ? "" : " (stopped)")} {renderers.Count(renderer => renderer.enabled)}/{renderers.Length}";
    })));
}
