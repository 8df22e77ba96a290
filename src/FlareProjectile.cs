using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace DynamiteLauncher;

/// <summary>
/// Drives a fired flare across frames, sweep-testing for impact, and owns its own detonation.
/// </summary>
public class FlareProjectile : MonoBehaviour
{
    /// <summary>
    /// Added to each tick's sweep so it reaches a little past where the flare will be, in case the
    /// distance lands just short of a surface.
    /// </summary>
    private const float CastMargin = 0.15f;

    /// <summary>
    /// Every flare in flight on this client, for DetonateAll. Each flare removes itself in
    /// OnDestroy.
    /// </summary>
    private static readonly List<FlareProjectile> Active = [];

    private Item _item;
    private float _age;
    private bool _finished;
    private bool _guided;

    private static Color FlareColor =>
        ColorUtility.TryParseHtmlString(Plugin.FlareColorHex.Value, out Color color) ? color : Color.red;

    /// <summary>Current flight direction; the thrower's camera and mouse steer it through guided flight.</summary>
    public Vector3 Direction { get; set; }

    /// <summary>The launcher that fired this flare; null for a replaced remote shot.</summary>
    public Item Source { get; set; }

    /// <summary>The firing launcher's variant: it picks the detonation and whether the flare is guided.</summary>
    public int Variant { get; set; }

    private void Start()
    {
        _item = GetComponent<Item>();
        // Gravity is off so the flare holds the velocity it is given every tick.
        _item.rig.useGravity = false;
        _item.blockInteraction = true; // Keeps the flare from being picked up mid-flight.
        Active.Add(this);
        _guided = Variants.IsGuided(Variant);

        if (_guided && Source != null && Source.photonView.IsMine)
        {
            GuidedCamera.Begin(this);
        }

        if (!Plugin.FlareLit.Value)
        {
            return;
        }

        GetComponent<Flare>().flareColor = FlareColor;
        _item.GetData<ColorItemData>(DataEntryKey.Color).Value = FlareColor;
        _item.GetData<BoolItemData>(DataEntryKey.Lit).Value = true;
    }

    private void OnDestroy()
    {
        Active.Remove(this);
        GuidedCamera.End(this);
    }

    private void FixedUpdate()
    {
        if (_finished)
        {
            return;
        }

        _age += Time.fixedDeltaTime;

        // Velocity is set every tick, so the flare flies straight rather than following physics.
        Rigidbody rig = _item.rig;
        rig.linearVelocity = Direction * Plugin.FlareSpeed.Value;
        rig.angularVelocity = Vector3.zero;

        rig.rotation = _guided ? GuidedCamera.BodyRotation(Direction) : RotationFor(Direction);

        // Sweeping instead of trigger-testing keeps a fast flare from passing through a thin collider between ticks.
        float distance = (Plugin.FlareSpeed.Value * Time.fixedDeltaTime) + CastMargin;

        RaycastHit[] hits = Physics.SphereCastAll(rig.position, Plugin.FlareRadius.Value, Direction, distance, HelperFunctions.AllPhysical, QueryTriggerInteraction.Ignore);

        bool found = false;
        float nearest = float.MaxValue;
        Vector3 point = Vector3.zero;

        foreach (RaycastHit hit in hits)
        {
            // Skips the flare's own colliders.
            if (hit.collider.transform.IsChildOf(transform))
            {
                continue;
            }

            if (CharacterRagdoll.TryGetCharacterFromCollider(hit.collider, out Character character))
            {
                // Never the local player's own body.
                if (character == Character.localCharacter)
                {
                    continue;
                }
            }

            // A sweep that already overlaps a collider at its start reports a distance of zero.
            bool overlapsAtStart = hit.distance <= 0f;

            if (hit.distance < nearest)
            {
                found = true;
                nearest = hit.distance;

                // A hit already overlapping at the start of the sweep has no usable point, so the flare's own position is used.
                point = overlapsAtStart ? rig.position : hit.point + (hit.normal * Plugin.ExplosionOffset.Value);
            }
        }

        if (found)
        {
            Impact(point);
        }
        else if (_age >= Plugin.FlareLifetime.Value)
        {
            // A flare that hits nothing within its lifetime is removed without detonating.
            Finish();
        }
    }

    /// <summary>Detonates every flare the given launcher has fired that is still in flight.</summary>
    public static void DetonateAll(Item source)
    {
        // Walks backwards so RemoveAt and Impact, which destroys the flare, do not shift the
        // entries still to be visited.
        for (int i = Active.Count - 1; i >= 0; i--)
        {
            FlareProjectile flare = Active[i];

            // Unity's null check also catches flares that were destroyed without running
            // OnDestroy.
            if (flare == null)
            {
                Active.RemoveAt(i);
            }
            else if (flare.Source == source && !flare._finished)
            {
                flare.Impact(flare.transform.position);
            }
        }
    }

    public static Quaternion RotationFor(Vector3 direction)
    {
        // The flare model's up axis points back against the flight direction.
        return Quaternion.FromToRotation(Vector3.up, -direction);
    }

    /// <summary>Runs a flare's detonation: a jump blast for the jump variants, dynamite for the rest.</summary>
    internal static void Detonate(int variant, Vector3 point)
    {
        if (Variants.IsJump(variant))
        {
            JumpBlast.Trigger(point);
        }
        else
        {
            Plugin.Instance.StartCoroutine(Plugin.Instance.ExplodeDynamite(point));
        }
    }

    private void Impact(Vector3 point)
    {
        Detonate(Variant, point);
        Finish();
    }

    private void Finish()
    {
        // Set before the network destroy, which takes effect later, so no further tick or
        // DetonateAll call detonates the flare a second time.
        _finished = true;
        GuidedCamera.End(this);
        PhotonNetwork.Destroy(gameObject);
    }
}
