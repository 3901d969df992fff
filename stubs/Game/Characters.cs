// Stand-in for the game's characters: creatures and players with their synced body state, the
// monster AI's targeting, the transform sync of a networked object, and ships.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public Rigidbody m_body;
    public Vector3 m_moveDir;
    public bool m_attached;
    public Vector3 m_bodyVelocityCached;
    public Quaternion m_tiltRotCached = Quaternion.identity;

    public virtual bool IsPlayer() => false;
    public bool IsAttached() => m_attached;
    public virtual bool IsTeleporting() => false;
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncVelocity()
    {
        ZDO zdo = m_nview.GetZDO();
        Vector3 velocity = GetVelocity();
        if (m_bodyVelocityCached != velocity)
        {
            zdo.Set(ZDOVars.s_bodyVelocity, velocity);
            m_bodyVelocityCached = velocity;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGroundTilt(float dt)
    {
        ZDO zdo = m_nview.GetZDO();
        Quaternion tilt = transform.rotation;
        if (m_tiltRotCached != tilt)
        {
            zdo.Set(ZDOVars.s_tiltrot, tilt);
            m_tiltRotCached = tilt;
        }
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    public Vector3 m_teleportFromPos;
    public Vector3 m_teleportTargetPos;
    public bool m_distantTeleport;
    public bool m_teleporting;

    public override bool IsPlayer() => true;
    public override bool IsTeleporting() => m_teleporting;
}

public class MonsterAI : MonoBehaviour
{
    public ZNetView m_nview;
    public Character m_targetCreature;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTarget(Character attacker)
    {
        m_targetCreature = attacker;
    }
}

public class ZSyncTransform : MonoBehaviour
{
    public ZNetView m_nview;
    public Character m_character;
    public bool m_characterParentSync;
    public Vector3 m_positionCached;
    public Vector3 m_velocityCached;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OwnerSync()
    {
        ZDO zdo = m_nview.GetZDO();
        Vector3 position = transform.position;
        if (m_positionCached != position)
        {
            zdo.SetPosition(position);
            m_positionCached = position;
        }
        if (m_character != null)
        {
            Vector3 velocity = m_character.GetVelocity();
            if (m_velocityCached != velocity)
            {
                zdo.Set(ZDOVars.s_velHash, velocity);
                m_velocityCached = velocity;
            }
        }
    }
}

public class Ship : MonoBehaviour
{
    public Rigidbody m_body;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        transform.position = transform.position + m_body.linearVelocity * fixedDeltaTime;
    }
}
