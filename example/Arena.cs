// The host's part: loads the plugin as BepInEx does and builds what the game would have in a match (camera,
// managers, players made from the player prefab, a map). Nothing here belongs to the plugin.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using RoundModifiers;
using TMPro;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Follows the loader's steps in order. The plugin's Awake runs inside AddComponent, so
    /// anything Awake may read must be set up before that call.
    /// </summary>
    public static class Loader
    {
        // As the loader does: the plugin's object is made, entered in PluginInfos, and its Awake runs.
        public static Plugin Start(string configPath)
        {
            // Set before the component exists, because the plugin's Config builds its file path
            // from Paths.ConfigPath the first time it is read, which can be during Awake.
            Paths.ConfigPath = configPath;
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            var info = new PluginInfo();
            // Entered under Plugin.Guid before AddComponent, so code run from Awake can already
            // find the entry; its Instance stays null until AddComponent returns.
            Chainloader.PluginInfos[Plugin.Guid] = info;
            info.Instance = manager.AddComponent<Plugin>();
            return (Plugin)info.Instance;
        }
    }

    public sealed class Arena
    {
        /// <summary>
        /// The order matters: the first name is the weapon each fighter starts holding, and the
        /// same names label the selection handler's children.
        /// </summary>
        public static readonly string[] WeaponNames = { "1 Pistol", "2 Sword", "3 Shotgun" };
        /// <summary>
        /// One colour per player, read as Colors[playerID] for a fighter's start colour and copied
        /// into the controller handler's materials.
        /// </summary>
        static readonly Color[] Colors = { new Color(1f, 0.8f, 0.2f), new Color(0.3f, 0.5f, 1f), new Color(1f, 0.3f, 0.3f), new Color(0.3f, 0.9f, 0.4f) };

        public Camera Camera;
        public GameManager Game;
        public ControllerHandler Controllers;
        public MapInfo Map;
        public Collider Floor, Lava;
        public List<BoxCollider> Platforms = new List<BoxCollider>();
        public AudioSource Sound, Music;
        public ParticleSystem Dust;

        // A side view: the camera looks along +x, y is up and z runs across the stage.
        public static Arena Build(int players)
        {
            var a = new Arena();
            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            cam.transform.position = new Vector3(-30f, 4f, 0f);
            // A yaw of 90 degrees turns the camera's forward from +z to +x, so from x = -30 it
            // faces the stage at x = 0. orthographicSize 8 shows 16 units of height around y = 4,
            // from -4 to 12.
            cam.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            a.Camera = cam.AddComponent<Camera>();
            a.Camera.orthographic = true;
            a.Camera.orthographicSize = 8f;

            var font = new TMP_FontAsset { name = "Anton SDF" };
            var gm = new GameObject("GameManager");
            a.Sound = gm.AddComponent<AudioSource>();
            a.Game = gm.AddComponent<GameManager>();
            a.Game.winText = new GameObject("WinText").AddComponent<TextMeshProUGUI>();
            a.Game.winText.font = font;

            var music = new GameObject("MusicHandler");
            a.Music = music.AddComponent<AudioSource>();
            music.AddComponent<MusicHandler>().specialAu = a.Music;
            new GameObject("ScreenshakeHandler").AddComponent<ScreenshakeHandler>();

            var weapons = new GameObject("WeaponSelectionHandler");
            var selection = weapons.AddComponent<WeaponSelectionHandler>();
            var weaponObjects = new GameObject[WeaponNames.Length];
            for (int i = 0; i < weaponObjects.Length; i++)
            {
                weaponObjects[i] = new GameObject(WeaponNames[i]);
                weaponObjects[i].transform.SetParent(weapons.transform, false);
            }
            // Set through Harmony's Traverse, which reaches the field by name through reflection.
            Traverse.Create(selection).Field("m_WeaponObjects").SetValue(weaponObjects);

            // Must come after the GameManager is made, because BuildMap writes
            // Game.currentMapInfo.
            a.BuildMap();

            var handler = new GameObject("ControllerHandler");
            a.Controllers = handler.AddComponent<ControllerHandler>();
            a.Controllers.colors = new Material[Colors.Length];
            for (int i = 0; i < Colors.Length; i++) a.Controllers.colors[i] = new Material(Shader.Find("Standard")) { color = Colors[i] };
            // The prefab uses id -1, so it is named plain "Player" with playerID 0; it is
            // deactivated and kept only as the handler's playerPrefab.
            GameObject prefab = Player(-1, Vector3.zero);
            prefab.SetActive(false);
            a.Controllers.playerPrefab = prefab;
            a.Controllers.players = new Controller[players];
            for (int i = 0; i < players; i++)
            {
                // Spreads players evenly over z from -6 to 6: three players get -6, 0 and 6, two
                // get -6 and 6. Mathf.Max stops one player from dividing by zero and puts that
                // player at -6.
                a.Controllers.players[i] = Player(i, new Vector3(0f, 0f, -6f + 12f * i / Mathf.Max(1, players - 1))).GetComponent<Controller>();
                a.Game.playersAlive.Add(a.Controllers.players[i]);
            }
            return a;
        }

        /// <summary>
        /// Builds the stage under one "Map" object, so a search of the map's children finds every
        /// collider and renderer. Each piece spans 4 along x, centred on x = 0.
        /// </summary>
        void BuildMap()
        {
            var map = new GameObject("Map");
            Map = map.AddComponent<MapInfo>();
            Game.currentMapInfo = Map;
            Floor = Box(map.transform, "Floor", new Vector3(0f, -1.5f, 0f), new Vector3(4f, 1f, 40f), "Ground");
            Floor.sharedMaterial = new PhysicMaterial("Ground") { bounciness = 0.1f };
            Platforms.Add(Box(map.transform, "Platform L", new Vector3(0f, 3f, -8f), new Vector3(4f, 0.5f, 5f), "Ground"));
            Platforms.Add(Box(map.transform, "Platform R", new Vector3(0f, 3f, 8f), new Vector3(4f, 0.5f, 5f), "Ground"));
            // A wall at each end of the stage, for shots to bounce off.
            Box(map.transform, "Wall L", new Vector3(0f, 2f, -20.5f), new Vector3(4f, 6f, 1f), "Ground");
            // Each wall is 1 thick and centred at z ±20.5, so its inner face is at ±20, where the
            // floor ends.
            Box(map.transform, "Wall R", new Vector3(0f, 2f, 20.5f), new Vector3(4f, 6f, 1f), "Ground");
            // Lies far below the floor, with its top at y = -8.5, and is 60 long against the
            // floor's 40, so anything falling off the stage lands on it.
            Lava = Box(map.transform, "Lava", new Vector3(0f, -9f, 0f), new Vector3(4f, 1f, 60f), "Lava");
            Lava.gameObject.tag = "Lava";
            var sprite = new GameObject("Backdrop").AddComponent<SpriteRenderer>();
            sprite.transform.SetParent(map.transform, false);
            sprite.color = new Color(0.5f, 0.5f, 0.5f);
            Dust = new GameObject("Dust").AddComponent<ParticleSystem>();
            Dust.transform.SetParent(map.transform, false);
        }

        /// <summary>
        /// Makes a static box with no Rigidbody. The material argument only names the render
        /// Material; the physics material stays null unless the caller sets one, as BuildMap does
        /// for the floor.
        /// </summary>
        static BoxCollider Box(Transform parent, string name, Vector3 at, Vector3 size, string material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = at;
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = material, color = new Color(0.6f, 0.5f, 0.4f) };
            return box;
        }

        // One fighter as the player prefab lays it out: torso, head, arms and legs joined to the torso.
        static GameObject Player(int id, Vector3 at)
        {
            var root = new GameObject(id < 0 ? "Player" : "Player " + (id + 1));
            root.transform.position = at;
            var controller = root.AddComponent<Controller>();
            controller.playerID = id < 0 ? 0 : id;
            var health = root.AddComponent<HealthHandler>();
            var info = root.AddComponent<CharacterInformation>();
            var movement = root.AddComponent<Movement>();
            var fighting = root.AddComponent<Fighting>();
            root.AddComponent<Standing>();

            // The torso is the root body and gets no joint.
            Rigidbody torso = Part(root.transform, "Torso", new Vector3(0f, 0.2f, 0f), null);
            torso.gameObject.AddComponent<Torso>();
            var sprite = torso.gameObject.AddComponent<SpriteRenderer>();
            sprite.gameObject.AddComponent<SetColorWhenDamaged>().startColor = Colors[controller.playerID];
            info.mainRig = torso;
            // The head is the only part parented under the torso's transform; the arms and legs
            // sit under root and are tied to the torso only by joints.
            Rigidbody head = Part(torso.transform, "Head", new Vector3(0f, 1f, 0f), torso);
            head.gameObject.AddComponent<Head>();
            // The head sprite sits at the head's place beside it, not under it.
            var headSprite = new GameObject("HeadSprite");
            headSprite.transform.SetParent(root.transform, false);
            headSprite.transform.position = head.position;
            headSprite.AddComponent<HeadRenderer>();
            headSprite.AddComponent<SpriteRenderer>();
            Part(root.transform, "ArmL", new Vector3(0f, 0.4f, -0.5f), torso);
            Part(root.transform, "ArmR", new Vector3(0f, 0.4f, 0.5f), torso);
            var legs = new[] { Part(root.transform, "LegL", new Vector3(0f, -0.6f, -0.2f), torso), Part(root.transform, "LegR", new Vector3(0f, -0.6f, 0.2f), torso) };
            // Three slots: the torso at 0 and the legs at 1 and 2. The arms get no
            // RigidbodyMovement.
            movement.rigsToMove = new RigidbodyMovement[3];
            movement.rigsToMove[0] = torso.gameObject.AddComponent<RigidbodyMovement>();
            for (int i = 0; i < legs.Length; i++)
            {
                movement.rigsToMove[i + 1] = legs[i].gameObject.AddComponent<RigidbodyMovement>();
                legs[i].gameObject.AddComponent<CheckForGroundCollision>();
            }

            var weapons = new GameObject("Weapons");
            weapons.transform.SetParent(root.transform, false);
            weapons.AddComponent<Weapons>();
            foreach (string name in WeaponNames)
            {
                var w = new GameObject(name);
                w.transform.SetParent(weapons.transform, false);
                w.transform.localPosition = new Vector3(0f, 0.4f, 0.9f);
                w.AddComponent<Weapon>();
                // Only the first weapon stays active, and GetChild(0) below takes that same first
                // child.
                w.SetActive(name == WeaponNames[0]);
            }
            fighting.weapon = weapons.transform.GetChild(0).GetComponent<Weapon>();
            // bulletsLeft is set by reflection to the held weapon's startBullets.
            Traverse.Create(fighting).Field("bulletsLeft").SetValue(fighting.weapon.startBullets);
            return root;
        }

        /// <summary>
        /// Makes one body part with drag 2 and a 0.4 × 0.6 × 0.4 box, placed relative to its
        /// parent.
        /// </summary>
        static Rigidbody Part(Transform parent, string name, Vector3 local, Rigidbody joinedTo)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            var body = go.AddComponent<Rigidbody>();
            body.drag = 2f;
            go.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.6f, 0.4f);
            go.AddComponent<BodyPart>();
            go.AddComponent<DragHandler>();
            if (joinedTo != null)
            {
                var joint = go.AddComponent<Joint>();
                joint.connectedBody = joinedTo;
                joint.anchor = new Vector3(0f, 0.3f, 0f);
                // connectedAnchor is the part's own origin, expressed in the connected body's
                // local space at build time.
                joint.connectedAnchor = joinedTo.transform.InverseTransformPoint(go.transform.position);
            }
            return body;
        }
    }
}
