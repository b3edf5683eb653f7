// Stand-in for the game's own assembly (Assembly-CSharp), which only the game ships: every type and member the
// plug-in reads or finds by reflection, doing the least that lets each of its patches see what it is written for.
using System;
using System.Collections.Generic;
using Pigeon.Movement;
using UnityEngine;

public enum ModFlags
{
    IsClientSide = 1
}

[AttributeUsage(AttributeTargets.Class)]
public class MycoModAttribute : Attribute
{
    public MycoModAttribute(string guid, ModFlags flags)
    {
    }
}

public interface IDamageSource
{
    IDamageSource BaseSource { get; }

    IDamageSource ParentSource { get; }
}

public interface IGear : IDamageSource
{
}

public interface ITarget
{
    void Damage(float damage, IDamageSource source);
}

namespace Pigeon.Movement
{
    public class Player : MonoBehaviour, IDamageSource
    {
        public IDamageSource BaseSource => this;

        public IDamageSource ParentSource => null;
    }
}

public class Gear : IGear
{
    public Player player;

    public IDamageSource BaseSource => this;

    public IDamageSource ParentSource => player;
}

public class Turret : IDamageSource
{
    // Null for a turret that no player placed.
    public Player player;

    public IDamageSource BaseSource => this;

    public IDamageSource ParentSource => null;
}

public class RocketSalvoBullet : IDamageSource
{
    public IDamageSource firedBy;

    public IDamageSource BaseSource => firedBy;

    public IDamageSource ParentSource => firedBy;

    // The rocket's blast is shown with no damage source.
    public void Detonate() => GameManager.Instance.SpawnExplosionVisual(0, false);
}

// A target that is also a damage source of its own, and blows up when its health runs out.
public class Enemy : ITarget, IDamageSource
{
    public float health = 5;

    public IDamageSource BaseSource => this;

    public IDamageSource ParentSource => null;

    public void Damage(float damage, IDamageSource source)
    {
        health -= damage;
        if (health <= 0)
        {
            GameManager.Instance.SpawnExplosionVisual(0, false);
        }
    }
}

public class GameManager : MonoBehaviour
{
    public static GameManager Instance;

    private void Awake() => Instance = this;

    // Damages the targets with the source, then shows the blast and a hit spark.
    public void SpawnExplosion(int element, float damage, IDamageSource source, params ITarget[] targets)
    {
        foreach (var target in targets)
        {
            target.Damage(damage, source);
        }
        SpawnExplosionVisual(element, false);
        BurstEffect.Spawn(Global.Instance.hitSpark);
    }

    public void SpawnExplosionVisual(int element, bool firstPerson) => BurstEffect.Spawn(Global.Instance.GetExplosionEffect(element, firstPerson));

    // Takes the element's first-person prefab straight from the element, with no lookup.
    public void SpawnExplosionVisualFirstPerson(int element) => BurstEffect.Spawn(Global.Instance.statusEffects[element].firstPersonExplosionEffect);
}

public class StatusEffect
{
    public BurstEffect explosionEffect;
    public BurstEffect minimalExplosionEffect;
    public BurstEffect firstPersonExplosionEffect;
}

public class Global : MonoBehaviour
{
    public static Global Instance;
    public StatusEffect[] statusEffects;
    public BurstEffect hitSpark;

    public BurstEffect DefaultExplosionEffect => statusEffects[0].explosionEffect;

    private void Awake()
    {
        Instance = this;
        statusEffects = [Element("fire")];
        hitSpark = Prefab("hit spark", 1, 0);
    }

    public BurstEffect GetExplosionEffect(int element, bool firstPerson) =>
        firstPerson ? statusEffects[element].firstPersonExplosionEffect : statusEffects[element].explosionEffect;

    private static StatusEffect Element(string name) => new()
    {
        explosionEffect = Prefab($"{name} explosion", 2, 1),
        minimalExplosionEffect = Prefab($"{name} minimal explosion", 1, 0),
        firstPersonExplosionEffect = Prefab($"{name} first-person explosion", 2, 0),
    };

    private static BurstEffect Prefab(string name, int on, int off)
    {
        var prefab = new GameObject(name);
        for (var index = 0; index < on + off; index++)
        {
            prefab.AddComponent<Renderer>().enabled = index < on;
        }
        return prefab.AddComponent<BurstEffect>();
    }
}

public class BurstEffect : MonoBehaviour
{
    // Every effect spawned, destroyed ones too, so that a stopped one can be reused.
    public static readonly List<BurstEffect> spawned = [];
    public BurstEffect prefab;
    public bool isPlaying;

    public void Play() => isPlaying = true;

    public void Stop() => isPlaying = false;

    // Reuses a stopped effect of the prefab, else makes one with the prefab's renderers, each on or off as there.
    public static BurstEffect Spawn(BurstEffect prefab)
    {
        var effect = spawned.Find(other => other != null && other.prefab == prefab && !other.isPlaying);
        if (effect == null)
        {
            var gameObject = new GameObject(prefab.name);
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                gameObject.AddComponent<Renderer>().enabled = renderer.enabled;
            }
            effect = gameObject.AddComponent<BurstEffect>();
            effect.prefab = prefab;
            spawned.Add(effect);
        }
        effect.Play();
        return effect;
    }
}
