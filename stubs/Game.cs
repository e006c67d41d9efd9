// Stand-in for the game's own classes and its input library (the game can't be had here): the members the
// plugin calls, named and typed as it uses them. Methods the plugin patches do the plain work the game would,
// and are kept from inlining so the patches take effect. No movement but the bullets', no AI or networking.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

public enum DamageType { Punch = 0, Generic = 1 }

public class GameManager : MonoBehaviour
{
    public static GameManager Instance;
    public static bool inFight;
    public static bool stillInMenu;
    public MapInfo currentMapInfo;
    public List<Controller> playersAlive = new List<Controller>();
    public TextMeshProUGUI winText;
    private float randomWeaponCounter = 5f;

    private void Awake() { Instance = this; }

    // Counts down to the next weapon spawn while a fight runs.
    private void Update()
    {
        if (!inFight) return;
        randomWeaponCounter -= Time.deltaTime;
        if (randomWeaponCounter <= 0f) SpawnRandomWeapon();
    }

    // Takes a weapon from the selection handler, drops it as a pickup, and waits a few seconds for the next.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnRandomWeapon()
    {
        WeaponSelectionHandler handler = FindObjectOfType<WeaponSelectionHandler>();
        GameObject weaponObject = null;
        int index = handler != null ? handler.GetRandomWeaponIndex(ref weaponObject) : -1;
        if (index >= 0) new GameObject("WeaponPickUp " + index).AddComponent<WeaponPickUp>().weaponIndex = index;
        randomWeaponCounter = Random.Range(3f, 6f);
    }
}

public static class MatchmakingHandler { public static bool IsNetworkMatch; }
public static class PauseManager { public static bool isPaused; }
public static class TimeHandler { public static float managerTime = 1f; }

public class MusicHandler : MonoBehaviour
{
    public static MusicHandler Instance;
    public AudioSource specialAu, specialAu2;
    private void Awake() { Instance = this; }
}

public class ScreenshakeHandler : MonoBehaviour
{
    public static ScreenshakeHandler Instance;
    public Vector3 shake;
    private void Awake() { Instance = this; }
    public void AddShake(Vector3 dir) { shake += dir; }
}

public class ControllerHandler : MonoBehaviour
{
    public static ControllerHandler Instance;
    public Controller[] players = new Controller[0];
    public GameObject playerPrefab;
    public Material[] colors;
    private void Awake() { Instance = this; }
}

public class PlayerActions
{
    public InControl.PlayerAction Throw = new InControl.PlayerAction();
}

public class Controller : MonoBehaviour
{
    public int playerID;
    public bool canFly;
    public float flySpeed;
    public bool HasControl = true;
    public PlayerActions PlayerActions = new PlayerActions();

    // Throws the held weapon away.
    public void Throw()
    {
        Fighting fighting = GetComponent<Fighting>();
        if (fighting != null) fighting.weapon = null;
    }
}

public class CharacterInformation : MonoBehaviour
{
    public bool isDead;
    public float sinceGrounded;
    public Rigidbody mainRig;
    public float shortestDistanceFromHeadToGround = 1.5f;

    // The dead leave the fight's list of players alive.
    internal void Die()
    {
        isDead = true;
        if (GameManager.Instance != null) GameManager.Instance.playersAlive.Remove(GetComponent<Controller>());
    }
}

public class HealthHandler : MonoBehaviour
{
    public float health = 100f;
    public float maxHealth = 100f;

    // Lowers health; at zero or below the player is dead.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(float damage, Controller damager, DamageType damageType, bool playPunchSound, Vector3 hitPoint, Vector3 hitDirection)
    {
        CharacterInformation info = GetComponent<CharacterInformation>();
        if (info != null && info.isDead) return;
        health -= damage;
        if (health <= 0f && info != null) info.Die();
    }
}

public class Movement : MonoBehaviour
{
    public float forceMultiplier = 1f;
    public float jumpForceMultiplier = 1f;
    public RigidbodyMovement[] rigsToMove;
}

public class RigidbodyMovement : MonoBehaviour { public float forceMultiplier = 1f; }

public class Fighting : MonoBehaviour
{
    public Weapon weapon;
    private int bulletsLeft;

    // Takes one bullet for a shot; an empty gun has none to give.
    internal bool Spend()
    {
        if (bulletsLeft <= 0) return false;
        bulletsLeft--;
        return true;
    }
}

public class Weapon : MonoBehaviour
{
    public int startBullets = 10;

    // Fires one bullet along the gun, spending one of its holder's; an empty gun does not fire.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActuallyShoot()
    {
        Fighting holder = GetComponentInParent<Fighting>();
        if (holder != null && !holder.Spend()) return;
        var bullet = new GameObject("Bullet");
        bullet.transform.position = transform.position;
        bullet.transform.rotation = transform.rotation;
        bullet.AddComponent<ProjectileCollision>();
        bullet.AddComponent<RayCastForward>();
    }
}

public class Weapons : MonoBehaviour { }
public class WeaponPickUp : MonoBehaviour { public int weaponIndex; }

public class WeaponSelectionHandler : MonoBehaviour
{
    private List<byte> m_WeaponRaritiesArray = new List<byte>();
    private GameObject[] m_WeaponObjects = new GameObject[0];

    // The bag holds one entry per weapon.
    private void GenerateWeaponRarityArray()
    {
        m_WeaponRaritiesArray.Clear();
        for (int i = 0; i < m_WeaponObjects.Length; i++) m_WeaponRaritiesArray.Add((byte)i);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetRandomWeaponIndex(ref GameObject weaponObject)
    {
        if (m_WeaponRaritiesArray.Count == 0) GenerateWeaponRarityArray();
        if (m_WeaponRaritiesArray.Count == 0) return -1;
        int index = m_WeaponRaritiesArray[Random.Range(0, m_WeaponRaritiesArray.Count)];
        weaponObject = m_WeaponObjects[index];
        return index;
    }
}

public class Torso : MonoBehaviour { }
public class Head : MonoBehaviour { }
public class HeadRenderer : MonoBehaviour { }
public class DestructiblePiece : MonoBehaviour { }

public class Standing : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stand() { }
}

public class DragHandler : MonoBehaviour
{
    public float drag;
    public void setDragNow(float newDrag) { drag = newDrag; }
}

public class SetColorWhenDamaged : MonoBehaviour { public Color startColor; }

public class BodyPart : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter(Collision collision) { }
}

public class Explosion : MonoBehaviour
{
    public float radius = 3f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode() { }
}

public class CheckForGroundCollision : MonoBehaviour
{
    // Touching lava or a kill zone kills the player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Collide(Collision collision)
    {
        if (collision.collider == null || !(collision.collider.CompareTag("Lava") || collision.collider.CompareTag("Kill"))) return;
        CharacterInformation info = GetComponentInParent<CharacterInformation>();
        HealthHandler health = GetComponentInParent<HealthHandler>();
        if (health != null) health.health = 0f;
        if (info != null) info.Die();
    }
}

public class ProjectileCollision : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

// Moves the bullet forward each frame, looking ahead for what it would hit: the hit ends the bullet unless its
// bounce component turns it off the surface.
public class RayCastForward : MonoBehaviour
{
    public float speed = 60f;
    internal Vector3 direction;

    private void Start() { direction = transform.forward; }

    private void Update()
    {
        float step = speed * Time.deltaTime;
        if (!Physics.Raycast(transform.position, direction, out RaycastHit hit, step, ~0, QueryTriggerInteraction.Ignore))
        {
            transform.position += direction * step;
            return;
        }
        ProjectileBounce bounce = GetComponent<ProjectileBounce>();
        if (bounce == null || !bounce.Bounce(hit)) Destroy(gameObject);
    }
}

public class ProjectileBounce : MonoBehaviour
{
    public int bounces;
    public bool loseTeamOnBounce;
    public UnityEvent bounceEvent;
    private RayCastForward rayCaster;
    private ProjectileCollision collision;

    // With bounces left, turns the bullet off the surface it hit and counts one down.
    internal bool Bounce(RaycastHit hit)
    {
        if (bounces <= 0 || rayCaster == null) return false;
        bounces--;
        rayCaster.direction = Vector3.Reflect(rayCaster.direction, hit.normal);
        transform.position = hit.point + hit.normal * 0.01f;
        bounceEvent?.Invoke();
        return true;
    }
}

public class MapInfo : MonoBehaviour { public bool dontSpawnItems; }

namespace InControl
{
    public class InputDevice { }
    public class PlayerAction { public bool WasPressed; }
}
