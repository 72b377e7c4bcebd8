// Stand-in for the Valheim game classes that the mod uses (Character, BaseAI, Tameable, HitData, ZNetView,
// AudioMan): only the members that the mod, its example and its tests call. The network is one client,
// this one, unless a view is handed to another client with SetOwner.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters
    }

    private static readonly List<Character> Characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction;
    /// <summary>
    /// The health left; the character is dead at zero.
    /// </summary>
    public float m_health = 100f;
    public Vector3 m_currentVel;
    public Transform m_eye;
    private bool _tamed;

    /// <summary>
    /// Every character that has not been destroyed, dead ones included.
    /// </summary>
    public static List<Character> GetAllCharacters() => Characters;

    private void Awake()
    {
        Characters.Add(this);
        m_eye = m_eye ?? transform;
    }

    private void OnDestroy()
    {
        Characters.Remove(this);
    }

    public Faction GetFaction() => m_faction;

    public bool IsDead() => m_health <= 0f;

    public bool IsTamed() => _tamed;

    public void SetTamed(bool tamed)
    {
        _tamed = tamed;
    }

    public BaseAI GetBaseAI() => GetComponent<BaseAI>();

    /// <summary>
    /// The centre of the character's collider.
    /// </summary>
    public Vector3 GetCenterPoint() => GetComponent<Collider>().transform.position;

    public void Damage(HitData hit)
    {
        m_health = Math.Max(0f, m_health - hit.GetTotalDamage());
    }
}

public class BaseAI : MonoBehaviour
{
    public Tameable m_tamable;
    private bool _alerted;

    public bool IsAlerted() => _alerted;

    public void SetAlerted(bool alert)
    {
        _alerted = alert;
    }
}

public class Tameable : MonoBehaviour
{
    /// <summary>
    /// Taming progress, 0 to 100.
    /// </summary>
    public int m_tameness;

    public int GetTameness() => m_tameness;
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_pierce;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;
    }

    public DamageTypes m_damage;
    public bool m_ranged;
    public float m_staggerMultiplier;
    public Collider m_hitCollider;
    public Vector3 m_point;
    public Vector3 m_dir;

    public HitData Clone() => (HitData)MemberwiseClone();

    public float GetTotalDamage() => m_damage.m_damage + m_damage.m_blunt + m_damage.m_pierce + m_damage.m_fire +
        m_damage.m_frost + m_damage.m_lightning + m_damage.m_poison + m_damage.m_spirit;
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;
    /// <summary>
    /// This client's id, the sender of every RPC it invokes.
    /// </summary>
    private const long LocalPeerId = 1;

    private readonly Dictionary<string, Delegate> _handlers = new Dictionary<string, Delegate>();
    private long _owner = LocalPeerId;

    public bool IsOwner() => _owner == LocalPeerId;

    public void SetOwner(long owner)
    {
        _owner = owner;
    }

    public void Register<T>(string name, Action<long, T> handler) => _handlers[name] = handler;

    public void Register<T, U>(string name, Action<long, T, U> handler) => _handlers[name] = handler;

    public void Register<T, U, V>(string name, Action<long, T, U, V> handler) => _handlers[name] = handler;

    /// <summary>
    /// Calls the handler on this client, which in a one-client world is every target.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (_handlers.TryGetValue(method, out Delegate handler))
        {
            handler.Method.Invoke(handler.Target, BindingFlags.DoNotWrapExceptions, null,
                parameters.Prepend(LocalPeerId).ToArray(), null);
        }
    }
}

public class AudioMan
{
    public static AudioMan instance { get; } = new AudioMan();

    public AudioMixerGroup m_ambientMixer = new AudioMixerGroup();
}
