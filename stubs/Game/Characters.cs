// Stand-in for the game's characters: body parts, the look and the character-items update that turns the player's
// buttons into item use, standing on the ground with fall damage, and the camera at the observed character's eyes.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class Character : MonoBehaviourPun
{
    public static Character localCharacter;
    public static Character observedCharacter;
    public static List<Character> AllCharacters = [];
    private static readonly Vector3 HandOffset = new(0.25f, -0.25f, 0.3f);

    public CharacterData data = new();
    public CharacterRefs refs = new();
    public CharacterInput input = new();

    public bool IsLocal => photonView.IsMine;

    public Vector3 Center => refs.ragdoll.partList[0].Rig.position;

    public Vector3 Eyes => refs.ragdoll.partList[^1].Rig.position;

    /// <summary>Where the character looks: yaw from lookValues.x, pitch (up positive) from lookValues.y.</summary>
    public Quaternion LookRotation => Quaternion.Euler(-data.lookValues.y, data.lookValues.x, 0f);

    private void Awake()
    {
        AllCharacters.Add(this);
        refs.movement = GetComponent<CharacterMovement>();
        refs.ragdoll = GetComponent<CharacterRagdoll>();
    }

    private void OnDestroy() => AllCharacters.Remove(this);

    private void Update()
    {
        Item item = data.currentItem;
        if (IsLocal)
        {
            if (refs.movement.CanMoveCamera())
            {
                data.lookValues += input.lookInput;
                data.lookValues.y = Mathf.Clamp(data.lookValues.y, -90f, 90f);
            }
            if (item != null)
            {
                Use(input.usePrimaryWasPressed, input.usePrimaryIsPressed, input.usePrimaryWasReleased, item.StartUsePrimary,
                    item.ContinueUsePrimary, item.CancelUsePrimary);
                if (item.CanUseSecondary())
                {
                    Use(input.useSecondaryWasPressed, false, input.useSecondaryWasReleased, item.StartUseSecondary, null,
                        item.CancelUseSecondary);
                }
            }
            input.usePrimaryWasPressed = input.usePrimaryWasReleased = false;
            input.useSecondaryWasPressed = input.useSecondaryWasReleased = false;
        }
        if (item != null)
        {
            item.transform.SetPositionAndRotation(Eyes + LookRotation * HandOffset, LookRotation);
        }
    }

    private static void Use(bool pressed, bool held, bool released, System.Action start, System.Action hold, System.Action cancel)
    {
        if (pressed)
        {
            start();
        }
        if (held)
        {
            hold();
        }
        if (released)
        {
            cancel();
        }
    }

    /// <summary>Pushes every body part within the radius of the point.</summary>
    [PunRPC]
    public void RPCA_AddForceAtPosition(Vector3 force, Vector3 point, float radius)
    {
        foreach (Bodypart part in refs.ragdoll.partList)
        {
            if (Vector3.Distance(part.Rig.position, point) <= radius)
            {
                part.AddForce(force, ForceMode.Impulse);
            }
        }
    }
}

public class CharacterData
{
    public bool dead;
    public bool fullyPassedOut;
    public Item currentItem;
    public Vector2 lookValues;
    public float injury;
}

public class CharacterRefs
{
    public CharacterMovement movement;
    public CharacterRagdoll ragdoll;
}

public class CharacterInput
{
    public Vector2 lookInput;
    public bool usePrimaryWasPressed;
    public bool usePrimaryIsPressed;
    public bool usePrimaryWasReleased;
    public bool useSecondaryWasPressed;
    public bool useSecondaryWasReleased;
}

public class Bodypart : MonoBehaviour
{
    /// <summary>The part's height above the ground while the character stands.</summary>
    public float standHeight;

    public Rigidbody Rig => GetComponent<Rigidbody>();

    public void AddForce(Vector3 force, ForceMode mode) => Rig.AddForce(force, mode);
}

public class CharacterRagdoll : MonoBehaviour
{
    public List<Bodypart> partList = [];

    public static bool TryGetCharacterFromCollider(Collider collider, out Character character)
    {
        character = collider.GetComponentInParent<Character>();
        return character != null;
    }
}

/// <summary>Keeps the body standing on the ground (y = 0); a hard landing hurts, up to the fall-damage cap.</summary>
public class CharacterMovement : MonoBehaviour
{
    private float _fallDamageCap;
    private float _capUntil;
    private bool _airborne;

    public bool CanMoveCamera() => true;

    public void CapFallDamage(float maxDamage, float time)
    {
        _fallDamageCap = maxDamage;
        _capUntil = Time.time + time;
    }

    /// <summary>Seconds left of the fall-damage cap, for the host's state.</summary>
    public float FallDamageCapLeft => Mathf.Max(0f, _capUntil - Time.time);

    private void FixedUpdate()
    {
        List<Bodypart> parts = GetComponent<CharacterRagdoll>().partList;
        Rigidbody hip = parts[0].Rig;
        bool grounded = hip.position.y <= parts[0].standHeight && hip.linearVelocity.y <= 0f;
        if (grounded && _airborne)
        {
            float damage = Mathf.Max(0f, -hip.linearVelocity.y - 8f) * 0.05f;
            GetComponent<Character>().data.injury += Time.time < _capUntil ? Mathf.Min(damage, _fallDamageCap) : damage;
        }
        _airborne = !grounded;
        foreach (Bodypart part in parts)
        {
            part.Rig.useGravity = !grounded;
            if (grounded)
            {
                part.Rig.linearVelocity = Vector3.zero;
                part.Rig.position = new Vector3(part.Rig.position.x, part.standHeight, part.Rig.position.z);
            }
        }
    }
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;

    private void Awake() => instance = this;
}

/// <summary>Puts the view at the observed character's eyes, looking where it looks, every frame.</summary>
public class MainCameraMovement : MonoBehaviour
{
    private void LateUpdate()
    {
        Character character = Character.observedCharacter;
        if (character != null)
        {
            transform.SetPositionAndRotation(character.Eyes, character.LookRotation);
        }
    }
}
