// Stand-in for the game's own classes, which can't run here: only the members the plug-in
// reads, plus what the host needs to open and end a card pick. A card's multipliers default to
// 1 and its additions to 0, so an untouched component changes nothing.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class PhotonView
{
    /// <summary>
    /// IsMine is a plain field that the host sets here, whereas in Photon PUN it is a read-only
    /// property that follows the view's owner.
    /// </summary>
    public bool IsMine;
}

public sealed class Player : MonoBehaviour
{
    public CharacterData data;
    public int playerID, teamID;
}

public sealed class CharacterData : MonoBehaviour
{
    public PhotonView view;
    public WeaponHandler weaponHandler;
    public CharacterStatModifiers stats;
    public HealthHandler healthHandler;
    public Block block;
    public float maxHealth = 100f;
    public int jumps = 1;
    public bool dead;
    public List<CardInfo> currentCards = new List<CardInfo>();
}

public sealed class WeaponHandler : MonoBehaviour
{
    public Gun gun;
}

public sealed class Gun : MonoBehaviour
{
    public float damage = 1f, bulletDamageMultiplier = 1f, attackSpeed = 1f, attackSpeedMultiplier = 1f, defaultCooldown = 1f;
    public float forceSpecificAttackSpeed, projectileSpeed = 1f, knockback = 1f, spread, multiplySpread = 1f;
    public float reloadTime = 1f, reloadTimeAdd;
    public bool lockGunToDefault, unblockable;
    public int numberOfProjectiles, bursts, reflects, ammo;
}

public sealed class GunAmmo : MonoBehaviour
{
    public int maxAmmo = 3;
    public float reloadTime = 2f, reloadTimeAdd, reloadTimeMultiplier = 1f;
}

public sealed class CharacterStatModifiers : MonoBehaviour
{
    public float health = 1f, movementSpeed = 1f, jump = 1f, sizeMultiplier = 1f;
    public float regen, lifeSteal, secondsToTakeDamageOver;
    public int numberOfJumps, respawns;
}

public sealed class HealthHandler : MonoBehaviour
{
    public float regeneration;
}

public sealed class Block : MonoBehaviour
{
    public float cooldown = 4f, cdMultiplier = 1f, cdAdd;
    public int additionalBlocks;
}

public sealed class CardInfoStat
{
    public string stat = "", amount = "";
    public bool positive;
}

public sealed class CardInfo : MonoBehaviour
{
    public string cardName = "";
    public CardInfoStat[] cardStats = new CardInfoStat[0];

    // Highlights or un-highlights the card; the plug-in follows it through a Harmony postfix.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_ChangeSelected(bool setSelected) { }
}

public sealed class CardVisuals : MonoBehaviour
{
    public GameObject[] objectsToToggle = new GameObject[0];
}

public enum PickerType { Team, Player }

public sealed class CardChoice : MonoBehaviour
{
    public static CardChoice instance;
    public bool IsPicking;
    public int pickrID = -1;
    private List<GameObject> spawnedCards = new List<GameObject>();
    private int currentlySelectedCard;
    private bool isPlaying;
    private PickerType pickerType;

    private void Awake() => instance = this;

    // The host's part: the cards are dealt and the pick opens for pickrID.
    public void StartPick(int pickerID, PickerType type, params GameObject[] cards)
    {
        spawnedCards = new List<GameObject>(cards);
        currentlySelectedCard = 0;
        isPlaying = false;
        pickerType = type;
        pickrID = pickerID;
        IsPicking = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DoEndPick() => EndPick();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DonePicking() => EndPick();

    private void EndPick()
    {
        IsPicking = false;
        pickrID = -1;
    }
}

public sealed class PlayerManager : MonoBehaviour
{
    public static PlayerManager instance;
    public List<Player> players = new List<Player>();

    private void Awake() => instance = this;
}

public static class EscapeMenuHandler
{
    public static bool isEscMenu;
}
