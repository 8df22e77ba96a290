using System.Collections;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine;

namespace DynamiteLauncher;

/// <summary>
/// The jump variants' detonation: a green burst, and an upward push away from the blast that reaches the firing player
/// too. The blast is centred where the flare detonated.
/// </summary>
public static class JumpBlast
{
    /// <summary>
    /// Used to filter this mod's bursts out of all the Photon events the client receives. Other
    /// code that raises events on the same code would be confused with these.
    /// </summary>
    private const byte EventCode = 77;

    /// <summary>
    /// The fall-damage cap lasts 8 seconds, long enough to cover the flight and the landing.
    /// </summary>
    private const float FallDamageCapTime = 8f;

    private static GameObject _effectPrefab;
    private static GameObject _greenOrb;

    private const float PushDuration = 0.15f;

    /// <summary>The least share of the full push, so a player near the edge of the range still rises rather than
    /// merely drifting.</summary>
    private const float MinimumFactor = 0.35f;

    /// <summary>Starts listening for bursts from other clients, once the network client exists.</summary>
    public static void Subscribe()
    {
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
    }

    /// <summary>Stops listening again, before the network client that raised the event is destroyed.</summary>
    public static void Unsubscribe()
    {
        PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
    }

    /// <summary>Shows the burst, pushes the players in range, and tells the other clients for a detonation fired
    /// locally.</summary>
    public static void Trigger(Vector3 point)
    {
        SpawnEffect(point);
        PushSelf(point);
        PushOthers(point);

        // Only a float array of the point is sent. Each receiver shows the effect and caps its own
        // fall damage, while PushOthers has already moved their bodies through RPC.
        PhotonNetwork.RaiseEvent(EventCode, new[]
        {
            point.x, point.y, point.z
        }, new RaiseEventOptions
        {
            Receivers = ReceiverGroup.Others,
        }, SendOptions.SendReliable);
    }

    /// <summary>Shows a burst another client fired, and spares the local player fall damage if it was in range.</summary>
    private static void OnEvent(EventData photonEvent)
    {
        // Drops other events and payloads that do not have exactly three floats.
        if (photonEvent.Code != EventCode || photonEvent.CustomData is not float[] data || data.Length != 3)
        {
            return;
        }

        Vector3 point = new(data[0], data[1], data[2]);
        SpawnEffect(point);

        Character self = Character.localCharacter;

        if (self != null && Vector3.SqrMagnitude(self.Center - point) <= Plugin.JumpBlastRange.Value * Plugin.JumpBlastRange.Value)
        {
            self.refs.movement.CapFallDamage(0f, FallDamageCapTime);
        }
    }

    /// <summary>Plays the game's dynamite explosion in green, without its damage.</summary>
    private static void SpawnEffect(Vector3 point)
    {
        if (_effectPrefab == null)
        {
            // The game's own dynamite explosion.
            _effectPrefab = Resources.Load<GameObject>(Plugin.ItemsFolder + Plugin.DynamitePrefabName).GetComponent<Dynamite>().explosionPrefab;
        }

        // Instantiating under an inactive parent keeps the effect's Awake and OnEnable, and so its
        // AOE damage, from running before the AOE components are removed and the colors shifted.
        GameObject holder = new("JumpBlastHolder");
        holder.SetActive(false);

        GameObject effect = Object.Instantiate(_effectPrefab, point, Quaternion.identity, holder.transform);

        foreach (AOE aoe in effect.GetComponentsInChildren<AOE>(true))
        {
            // DestroyImmediate, because a deferred Destroy would still let the AOE run once the
            // effect is activated below.
            Object.DestroyImmediate(aoe);
        }

        ExplosionEffect explosion = effect.GetComponentInChildren<ExplosionEffect>(true);

        if (explosion != null && explosion.explosionOrb != null)
        {
            explosion.explosionOrb = GreenOrb(explosion.explosionOrb);
        }

        ExplosionRecolor.Apply(effect);

        // Unparenting with worldPositionStays activates the effect at the same spot, after which
        // the empty holder is discarded.
        effect.transform.SetParent(null, true);
        Object.Destroy(holder);
    }

    /// <summary>The burst's blast orb in green, built once and kept as an inactive template.</summary>
    private static GameObject GreenOrb(GameObject original)
    {
        if (_greenOrb != null)
        {
            return _greenOrb;
        }

        GameObject holder = new("JumpBlastOrbTemplates");
        holder.SetActive(false);
        // The holder is inactive and survives scene loads, so the template orb never appears on
        // its own and stays valid for later bursts.
        Object.DontDestroyOnLoad(holder);

        _greenOrb = Object.Instantiate(original, holder.transform);
        ExplosionRecolor.Apply(_greenOrb);
        return _greenOrb;
    }

    /// <summary>Pushes the local player away from the blast and upward, weaker towards the edge of the range, and
    /// spares it the fall damage of the landing.</summary>
    private static void PushSelf(Vector3 point)
    {
        Character self = Character.localCharacter;

        if (self == null || self.data.dead)
        {
            return;
        }

        Vector3 away = self.Center - point;
        float range = Plugin.JumpBlastRange.Value;
        float distance = away.magnitude;

        if (distance > range)
        {
            return;
        }

        // At a range of 10, a player 2 m away gets 0.8 of the force. Anyone past 6.5 m gets the
        // floor of 0.35.
        float factor = Mathf.Max(1f - (distance / range), MinimumFactor);
        // A player at the blast centre has no horizontal direction, so the push is only the upward
        // bias.
        Vector3 direction = (distance > 0.001f ? away / distance : Vector3.zero) + (Vector3.up * Plugin.JumpUpwardBias.Value);

        // The impulse is spread evenly over PushDuration as acceleration, which makes the force
        // independent of mass and of how many ticks it lasts.
        Vector3 acceleration = direction.normalized * Plugin.JumpLaunchSpeed.Value * factor / PushDuration;

        self.refs.movement.CapFallDamage(0f, FallDamageCapTime);

        Plugin.Instance.StartCoroutine(PushOverTime(self, acceleration));
    }

    /// <summary>Accelerates every body part evenly over the push's duration.</summary>
    private static IEnumerator PushOverTime(Character character, Vector3 acceleration)
    {
        float elapsed = 0f;

        // The push stops early if the character is destroyed in the middle of it.
        while (elapsed < PushDuration && character != null)
        {
            foreach (Bodypart part in character.refs.ragdoll.partList)
            {
                part.AddForce(acceleration, ForceMode.Acceleration);
            }

            yield return new WaitForFixedUpdate();
            elapsed += Time.fixedDeltaTime;
        }
    }

    /// <summary>Pushes every other living player in range away from the blast and upward, scaled by the average mass
    /// of its body parts, through the game's own force RPC.</summary>
    private static void PushOthers(Vector3 point)
    {
        float range = Plugin.JumpBlastRange.Value;

        foreach (Character who in Character.AllCharacters)
        {
            if (who == Character.localCharacter || who.data.dead)
            {
                continue;
            }

            Vector3 away = who.Center - point;

            if (away.sqrMagnitude > range * range)
            {
                continue;
            }

            float mass = 0f;

            foreach (Bodypart part in who.refs.ragdoll.partList)
            {
                mass += part.Rig.mass;
            }

            // A character with an empty part list would divide by zero here.
            mass /= who.refs.ragdoll.partList.Count;

            // Force scales with average part mass, but unlike PushSelf it has no falloff with
            // distance.
            Vector3 force = (away.normalized + (Vector3.up * Plugin.JumpUpwardBias.Value)).normalized * Plugin.JumpLaunchSpeed.Value * mass;

            who.photonView.RPC("RPCA_AddForceAtPosition", RpcTarget.All, new object[]
            {
                force, point, range,
            });
        }
    }
}
