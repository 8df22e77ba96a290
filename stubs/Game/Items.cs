// Stand-in for the game's items: Item with its charged primary use and instance data, the item actions that the
// Anti-Zooka runs when a cast finishes, the anti-gravity sphere, the flare, the dynamite and its explosion.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public enum DataEntryKey : byte
{
    Fuel,
    ItemFuel,
    Color,
    Lit,
}

public abstract class DataEntryValue
{
}

public class IntItemData : DataEntryValue
{
    public int Value;
}

public class OptionableIntItemData : DataEntryValue
{
    public bool HasData;
    public int Value;
}

public class FloatItemData : DataEntryValue
{
    public float Value;
}

public class BoolItemData : DataEntryValue
{
    public bool Value;
}

public class ColorItemData : DataEntryValue
{
    public Color Value;
}

public class ItemInstanceData
{
    public Dictionary<DataEntryKey, DataEntryValue> data = new();

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        value = data.TryGetValue(key, out DataEntryValue entry) ? entry as T : null;
        return value != null;
    }
}

public class Item : MonoBehaviourPun
{
    public float usingTimePrimary = 1f;
    public Rigidbody rig;
    [NonSerialized] public ItemInstanceData data;
    public int totalUses;
    public ushort itemID;
    public Renderer mainRenderer;
    public bool blockInteraction;
    public ItemUIData UIData = new();
    public Action OnPrimaryFinishedCast;
    private float _castTime;

    public bool isUsingPrimary { get; private set; }

    public bool isUsingSecondary { get; private set; }

    /// <summary>The time held so far against the item's current charge time.</summary>
    public float castProgress => _castTime / usingTimePrimary;

    private void Awake()
    {
        rig = GetComponent<Rigidbody>();
        data ??= new ItemInstanceData();
    }

    private void FixedUpdate()
    {
        if (isUsingPrimary)
        {
            _castTime += Time.fixedDeltaTime;
        }
    }

    public virtual bool CanUseSecondary() => false;

    public void StartUsePrimary()
    {
        isUsingPrimary = true;
        _castTime = 0f;
    }

    public void ContinueUsePrimary()
    {
        if (isUsingPrimary && castProgress >= 1f)
        {
            isUsingPrimary = false;
            FinishCastPrimary();
        }
    }

    public void CancelUsePrimary() => isUsingPrimary = false;

    public void StartUseSecondary() => isUsingSecondary = true;

    public void CancelUseSecondary() => isUsingSecondary = false;

    protected virtual void FinishCastPrimary() => OnPrimaryFinishedCast?.Invoke();

    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        if (!data.TryGetDataEntry(key, out T value))
        {
            data.data[key] = value = new T();
        }
        return value;
    }

    [PunRPC]
    public void RequestPickup(PhotonView characterView)
    {
        characterView.GetComponent<Character>().data.currentItem = this;
    }

    [PunRPC]
    public void SetItemInstanceDataRPC(ItemInstanceData instanceData) => data = instanceData;

    [Serializable]
    public class ItemUIData
    {
        public string itemName;
        public Texture2D icon;
        public bool isShootable;
    }
}

public class ItemActionBase : MonoBehaviourPun
{
    protected Item item;

    private void Awake() => item = GetComponent<Item>();

    public virtual void RunAction()
    {
    }
}

public class ItemAction : ItemActionBase
{
    private void Start() => item.OnPrimaryFinishedCast += RunAction;
}

/// <summary>Counts the uses kept in the item's Fuel data down; the item is used up at zero.</summary>
public class Action_ReduceUses : ItemAction
{
    public override void RunAction() => photonView.RPC(nameof(ReduceUsesRPC), RpcTarget.All);

    [PunRPC]
    private void ReduceUsesRPC()
    {
        OptionableIntItemData uses = item.GetData<OptionableIntItemData>(DataEntryKey.Fuel);
        if (!uses.HasData)
        {
            uses.HasData = true;
            uses.Value = item.totalUses;
        }
        uses.Value--;
        if (uses.Value <= 0 && photonView.IsMine)
        {
            PhotonNetwork.Destroy(gameObject);
        }
    }
}

/// <summary>The global "all physical layers" mask: every layer but Unity's "Ignore Raycast" (2).</summary>
public static class HelperFunctions
{
    public static readonly int AllPhysical = ~(1 << 2);
}

/// <summary>Reads its light from the item's Lit and Color data.</summary>
public class Flare : MonoBehaviour
{
    public Color flareColor;

    private void Update()
    {
        Item item = GetComponent<Item>();
        Light light = GetComponentInChildren<Light>(true);
        light.enabled = item.data.TryGetDataEntry(DataEntryKey.Lit, out BoolItemData lit) && lit.Value;
        light.color = item.data.TryGetDataEntry(DataEntryKey.Color, out ColorItemData color) ? color.Value : flareColor;
    }
}

public class Dynamite : MonoBehaviour
{
    public GameObject explosionPrefab;

    [PunRPC]
    public void RPC_Explode() => Instantiate(explosionPrefab, transform.position, Quaternion.identity);
}

/// <summary>Spawns the blast orb and logs what the explosion looks like, in place of rendering it.</summary>
public class ExplosionEffect : MonoBehaviour
{
    public GameObject explosionOrb;

    private void Start()
    {
        GameObject orb = Instantiate(explosionOrb, transform.position, Quaternion.identity);
        Debug.Log($"Explosion at {transform.position}: particles {GetComponentInChildren<ParticleSystem>().main.startColor.color}, "
            + $"orb {orb.GetComponentInChildren<Renderer>().materials[0].GetColor("_Tint")}");
    }
}

/// <summary>Hurts and pushes every character in range when the explosion goes off.</summary>
public class AOE : MonoBehaviour
{
    public float range = 5f;
    public float damage = 0.5f;
    public float force = 10f;

    private void Start()
    {
        foreach (Character character in Character.AllCharacters)
        {
            Vector3 away = character.Center - transform.position;
            if (away.magnitude <= range)
            {
                float share = 1f - away.magnitude / range;
                character.data.injury += damage * share;
                character.refs.ragdoll.partList.ForEach(p => p.AddForce(away.normalized * force * share, ForceMode.VelocityChange));
                Debug.Log($"AOE hurts {character.name} by {damage * share:F2}");
            }
        }
    }
}

namespace Peak
{
    /// <summary>Casts a ray from the muzzle and spawns the anti-gravity sphere where it ends.</summary>
    public class Action_RaycastSpawnSomething : ItemAction
    {
        public GameObject prefabToSpawn;
        public float maxDistance = 100f;
        public Transform rayOrigin;

        public void FixedUpdate()
        {
        }

        public override void RunAction() => PhotonNetwork.Instantiate(prefabToSpawn.name, Target(), Quaternion.identity);

        /// <summary>Where the ray from the muzzle ends.</summary>
        public Vector3 Target() => Physics.Raycast(rayOrigin.position, rayOrigin.forward, out RaycastHit hit, maxDistance)
            ? hit.point
            : rayOrigin.position + rayOrigin.forward * maxDistance;
    }

    /// <summary>The anti-gravity sphere; its owner removes it when its lifetime runs out.</summary>
    public class AntiSphere : MonoBehaviour
    {
        public float lifetime = 5f;

        private void FixedUpdate()
        {
            lifetime -= Time.fixedDeltaTime;
            if (lifetime <= 0f && GetComponent<PhotonView>().IsMine)
            {
                PhotonNetwork.Destroy(gameObject);
            }
        }
    }
}
