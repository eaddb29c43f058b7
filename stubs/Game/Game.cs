/*
 * Stand-in for the game's own types that the plug-in calls, in the global namespace as the game
 * has them. The host calls UpdateAI(dt) 20 times a second. MonsterAI and AnimalAI count their
 * target checks so the host can show them, set the vanilla scan waits when their timer runs out,
 * and return false once their character is dead; FindEnemy picks the nearest living enemy in view
 * range, with players and tamed creatures on one side and wild creatures on the other.
 */
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public bool m_tamed;
    public bool m_dead;
    public float m_radius = 0.5f;

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    protected virtual void Awake()
    {
        s_characters.Add(this);
    }

    public bool IsTamed()
    {
        return m_tamed;
    }

    public bool IsDead()
    {
        return m_dead;
    }

    public float GetRadius()
    {
        return m_radius;
    }
}

public class Player : Character
{
    private static readonly List<Player> s_players = new List<Player>();

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        foreach (Player player in s_players)
        {
            if (Vector3.Distance(player.transform.position, point) <= range)
            {
                return true;
            }
        }

        return false;
    }
}

public class BaseAI : MonoBehaviour
{
    private Character m_character;

    public float m_alertRange = 9f;
    public float m_viewRange = 50f;
    public bool m_alerted;
    public bool m_huntPlayer;
    public int m_targetChecks;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
    }

    public bool IsAlerted()
    {
        return m_alerted;
    }

    public bool HuntPlayer()
    {
        return m_huntPlayer;
    }

    public static bool IsEnemy(Character a, Character b)
    {
        return a != b && (a is Player || a.IsTamed()) != (b is Player || b.IsTamed());
    }

    public Character FindEnemy()
    {
        Character nearest = null;
        float nearestDistance = m_viewRange;

        foreach (Character other in Character.GetAllCharacters())
        {
            float distance = Vector3.Distance(other.transform.position, transform.position);

            if (!other.IsDead() && IsEnemy(m_character, other) && distance <= nearestDistance)
            {
                nearest = other;
                nearestDistance = distance;
            }
        }

        return nearest;
    }

    public virtual bool UpdateAI(float dt)
    {
        return !m_character.IsDead();
    }
}

public class MonsterAI : BaseAI
{
    private float m_updateTargetTimer;
    private Character m_targetCreature;
    private float m_timeSinceSensedTargetCreature;

    public bool m_fleeIfNotAlerted;
    public bool m_sleeping;

    public bool IsSleeping()
    {
        return m_sleeping;
    }

    public Character GetTargetCreature()
    {
        return m_targetCreature;
    }

    // A hit alerts the creature.
    public void OnDamaged(float damage, Character attacker)
    {
        m_alerted = true;
    }

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }

        m_updateTargetTimer -= dt;

        if (m_updateTargetTimer <= 0f && !IsSleeping())
        {
            m_targetChecks++;
            m_updateTargetTimer = Player.IsPlayerInRange(transform.position, 50f) ? 2f : 6f;
            Character enemy = FindEnemy();

            if (enemy != null)
            {
                m_targetCreature = enemy;
            }
        }

        if (m_targetCreature != null)
        {
            bool inView = Vector3.Distance(m_targetCreature.transform.position, transform.position) <= m_viewRange;
            m_timeSinceSensedTargetCreature = inView ? 0f : m_timeSinceSensedTargetCreature + dt;
        }

        return true;
    }
}

public class AnimalAI : BaseAI
{
    private float m_updateTargetTimer;

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }

        m_updateTargetTimer -= dt;

        if (m_updateTargetTimer <= 0f)
        {
            m_targetChecks++;
            m_updateTargetTimer = AnyoneWithin(32f) ? 2f : 10f;
        }

        return true;
    }

    private bool AnyoneWithin(float range)
    {
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other.gameObject != gameObject && Vector3.Distance(other.transform.position, transform.position) <= range)
            {
                return true;
            }
        }

        return false;
    }
}

public class ZNet
{
    public static ZNet instance;

    public bool m_dedicated;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public bool IsDedicated()
    {
        return m_dedicated;
    }

    public List<ZNetPeer> GetPeers()
    {
        return m_peers;
    }
}

public class ZNetPeer
{
    // Where this connected player last said it was.
    public Vector3 m_refPos;

    public Vector3 GetRefPos()
    {
        return m_refPos;
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        return gameObject.name.Replace("(Clone)", "");
    }
}
