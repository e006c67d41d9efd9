// Each modifier in a round, and what it leaves behind when the fight ends.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Example;
using HarmonyLib;
using RoundModifiers;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    public class ModifierTests
    {
        /// <summary>
        /// P picks the controller at index i of the arena's player list, and Health and Torso read
        /// components from that controller; every test goes through these helpers.
        /// </summary>
        static Controller P(Arena a, int i) => a.Controllers.players[i];
        static HealthHandler Health(Arena a, int i) => P(a, i).GetComponent<HealthHandler>();
        static Rigidbody Torso(Arena a, int i) => P(a, i).GetComponent<CharacterInformation>().mainRig;
        /// <summary>
        /// An attacker index below zero passes a null damager, so the hit counts as unowned; the
        /// damage type is always Punch.
        /// </summary>
        static void Hit(Arena a, int target, float damage, int attacker = -1) =>
            Health(a, target).TakeDamage(damage, attacker < 0 ? null : P(a, attacker), DamageType.Punch, false, Vector3.zero, Vector3.zero);

        [Fact]
        public void LowGravity_quarters_gravity_until_the_fight_ends()
        {
            // Capturing gravity first lets the test check the quartered value and the exact
            // restore after EndFight, whatever gravity the test world starts with.
            Vector3 gravity = Physics.gravity;
            World.Round(Modifier.LowGravity);
            Assert.Equal(gravity * 0.25f, Physics.gravity);
            World.EndFight();
            Assert.Equal(gravity, Physics.gravity);
        }

        [Fact]
        public void HighGravity_multiplies_gravity_by_2_2_until_the_fight_ends()
        {
            Vector3 gravity = Physics.gravity;
            World.Round(Modifier.HighGravity);
            Assert.Equal(gravity * 2.2f, Physics.gravity);
            World.EndFight();
            Assert.Equal(gravity, Physics.gravity);
        }

        [Fact]
        public void FistsOnly_stops_weapon_spawns()
        {
            Arena arena = World.Round(Modifier.FistsOnly);
            // During the round a spawn call must produce no pickup, but after EndFight the same
            // call produces exactly one, so the block lasts only for the fight.
            arena.Game.SpawnRandomWeapon();
            Assert.Empty(Object.FindObjectsOfType<WeaponPickUp>());
            World.EndFight();
            arena.Game.SpawnRandomWeapon();
            Assert.Single(Object.FindObjectsOfType<WeaponPickUp>());
        }

        [Fact]
        public void WeaponRain_brings_the_next_spawn_in_0_6_to_1_1_seconds()
        {
            Arena arena = World.Round(Modifier.WeaponRain);
            arena.Game.SpawnRandomWeapon();
            // The private randomWeaponCounter is read by reflection right after a spawn, and it
            // must lie between 0.6 and 1.1.
            float counter = World.Field<float>(arena.Game, "randomWeaponCounter");
            Assert.InRange(counter, 0.6f, 1.1f);
        }

        [Fact]
        public void OneWeapon_forces_every_spawn_to_one_weapon_and_names_it_on_the_banner()
        {
            Arena arena = World.Round(Modifier.OneWeapon);
            int only = Spawn.Only;
            // The expected banner drops the first two characters of the chosen weapon's name,
            // upper-cases the rest and adds " ONLY".
            string title = Arena.WeaponNames[only].Substring(2).ToUpperInvariant() + " ONLY";
            Assert.Equal(title, GameObject.Find("Title").GetComponent<TextMeshProUGUI>().text);
            // Six spawns give several pickups, and every one must carry the forced index.
            for (int i = 0; i < 6; i++) arena.Game.SpawnRandomWeapon();
            Assert.All(Object.FindObjectsOfType<WeaponPickUp>(), p => Assert.Equal(only, p.weaponIndex));
            World.EndFight();
            // After the fight the forced index goes back to -1, and the modifier's own Title stays
            // "ONE WEAPON", so the banner text never replaces the title.
            Assert.Equal(-1, Spawn.Only);
            Assert.Equal("ONE WEAPON", Modifier.OneWeapon.Title);
        }

        [Fact]
        public void InfiniteAmmo_tops_up_every_players_bullets()
        {
            Arena arena = World.Round(Modifier.InfiniteAmmo);
            var fighting = P(arena, 1).GetComponent<Fighting>();
            // Firing startBullets shots empties bulletsLeft to 0; a single frame step must refill
            // it to startBullets, so the top-up runs every frame.
            for (int i = 0; i < fighting.weapon.startBullets; i++) fighting.weapon.ActuallyShoot();
            Assert.Equal(0, World.Field<int>(fighting, "bulletsLeft"));
            Frames.Step();
            Assert.Equal(fighting.weapon.startBullets, World.Field<int>(fighting, "bulletsLeft"));
        }

        [Fact]
        public void OneHit_wins_over_Tanks_and_any_hit_deals_at_least_1000()
        {
            Arena arena = World.Round(Modifier.OneHit, Modifier.Tanks);
            // From 100 health, a 5 damage hit must leave -900: the damage is raised to 1000 and
            // the Tanks third is not applied, so OneHit takes precedence.
            Hit(arena, 1, 5f);
            Assert.Equal(100f - 1000f, Health(arena, 1).health);
            Assert.True(P(arena, 1).GetComponent<CharacterInformation>().isDead);
        }

        [Fact]
        public void Tanks_take_a_third_of_the_damage()
        {
            Arena arena = World.Round(Modifier.Tanks);
            // A 30 damage hit is cut to 10, leaving 100 - 10 = 90; the 3 is the number of decimal
            // places compared.
            Hit(arena, 1, 30f);
            Assert.Equal(90f, Health(arena, 1).health, 3);
        }

        [Fact]
        public void Vampire_heals_the_damager_half_of_what_it_dealt()
        {
            Arena arena = World.Round(Modifier.Vampire);
            // The attacker starts at 50, deals 40 and gains 20, ending at 70.
            Health(arena, 0).health = 50f;
            Hit(arena, 1, 40f, attacker: 0);
            Assert.Equal(70f, Health(arena, 0).health);
        }

        [Fact]
        public void Vampire_rules_no_self_hits_no_dead_damager()
        {
            Arena arena = World.Round(Modifier.Vampire);
            // A self-hit of 10 must leave 90 rather than 95, so hitting oneself heals nothing.
            Hit(arena, 0, 10f, attacker: 0);
            Assert.Equal(90f, Health(arena, 0).health);

            // With the damager already at 0 health, its 20 damage hit on player 1 must not raise
            // it above 0.
            Health(arena, 0).health = 0f;
            Hit(arena, 1, 20f, attacker: 0);
            Assert.Equal(0f, Health(arena, 0).health);
        }

        [Fact]
        public void Speedy_multiplies_run_force_by_1_5_on_the_movement_and_its_rigs()
        {
            Arena arena = World.Round(Modifier.Speedy);
            var move = P(arena, 0).GetComponent<Movement>();
            Assert.Equal(1.5f, move.forceMultiplier);
            Assert.All(move.rigsToMove, r => Assert.Equal(1.5f, r.forceMultiplier));
            // Jump force stays at 1, so Speedy changes only run force; EndFight must reset the
            // movement and every rig to 1.
            Assert.Equal(1f, move.jumpForceMultiplier);
            World.EndFight();
            Assert.Equal(1f, move.forceMultiplier);
            Assert.All(move.rigsToMove, r => Assert.Equal(1f, r.forceMultiplier));
        }

        [Fact]
        public void Speedy_with_GiantsTiny_then_a_plain_fight_on_the_same_map_gives_every_player_its_force_back()
        {
            // Both modifiers scale forceMultiplier; after both are switched Off and a new fight
            // starts on the same arena, every player and rig must be back at 1 to four decimals,
            // so the stacked scalings must both be undone.
            Arena arena = World.Round(Modifier.Speedy, Modifier.GiantsTiny);
            World.EndFight();
            Plugin.Modes["Speedy"].Value = Mode.Off;
            Plugin.Modes["GiantsTiny"].Value = Mode.Off;
            World.Fight();
            foreach (Controller c in arena.Controllers.players)
            {
                var move = c.GetComponent<Movement>();
                Assert.Equal(1f, move.forceMultiplier, 4);
                Assert.All(move.rigsToMove, r => Assert.Equal(1f, r.forceMultiplier, 4));
            }
        }

        [Fact]
        public void MoonJump_multiplies_jump_force_by_1_6()
        {
            Arena arena = World.Round(Modifier.MoonJump);
            var move = P(arena, 1).GetComponent<Movement>();
            Assert.Equal(1.6f, move.jumpForceMultiplier);
            World.EndFight();
            Assert.Equal(1f, move.jumpForceMultiplier);
        }

        [Fact]
        public void Turbo_speeds_up_the_unpaused_fight_and_raises_round_sounds_but_not_the_music()
        {
            // Fresh is used instead of Round so that a menu AudioSource with ignoreListenerPause
            // exists before Turbo is set to Always and the fight starts.
            Arena arena = World.Fresh();
            var menu = new GameObject("Menu").AddComponent<AudioSource>();
            menu.ignoreListenerPause = true;
            Plugin.Modes["Turbo"].Value = Mode.Always;
            World.Fight();
            // Fight time runs at 1.3 and the round sound's pitch is 1.15, while the music and the
            // pause-ignoring menu source stay at 1.
            Assert.Equal(1.3f, TimeHandler.managerTime);
            Assert.Equal(1.15f, arena.Sound.pitch, 4);
            Assert.Equal(1f, arena.Music.pitch);
            Assert.Equal(1f, menu.pitch);

            // While paused, a managerTime forced to 0 must stay 0 after a frame and the sound
            // pitch drops to 1; unpausing brings 1.15 back on the next frame.
            PauseManager.isPaused = true;
            TimeHandler.managerTime = 0f;
            Frames.Step();
            Assert.Equal(0f, TimeHandler.managerTime);
            Assert.Equal(1f, arena.Sound.pitch);
            PauseManager.isPaused = false;
            Frames.Step();
            Assert.Equal(1.15f, arena.Sound.pitch, 4);
            // After a 1000 damage hit on player 1, the next frame already has the pitch back at 1,
            // before EndFight is called.
            Hit(arena, 1, 1000f);
            Frames.Step();
            Assert.Equal(1f, arena.Sound.pitch);
            World.EndFight();
            Assert.Equal(1f, arena.Sound.pitch);
        }

        [Fact]
        public void SlowMo_slows_the_fight_to_0_65_and_lowers_round_sounds()
        {
            // SlowMo sets fight time to 0.65 and round sound pitch to 0.85, and EndFight puts the
            // pitch back to 1.
            Arena arena = World.Round(Modifier.SlowMo);
            Assert.Equal(0.65f, TimeHandler.managerTime);
            Assert.Equal(0.85f, arena.Sound.pitch, 4);
            World.EndFight();
            Assert.Equal(1f, arena.Sound.pitch);
        }

        [Fact]
        public void Wind_pushes_every_player_to_one_side_with_streaks_particles_and_a_banner_arrow()
        {
            Arena arena = World.Round(Modifier.Wind);
            // The static dir field of Gale gives the wind's side; multiplying by it makes the
            // velocity check work for either sign.
            float dir = World.Field<float>(typeof(Gale), "dir");
            World.Run(1f);
            foreach (Controller c in arena.Controllers.players)
                Assert.All(c.GetComponentsInChildren<Rigidbody>(), r => Assert.InRange(r.velocity.z * dir, 29f, 31f));
            Assert.NotNull(GameObject.Find("RoundModifiersWind"));
            Assert.True(arena.Dust.forceOverLifetime.enabled);
            Assert.Equal(dir * 14f, arena.Dust.forceOverLifetime.z.constant);
            // Dust is pushed at dir times 14 along z, and a positive dir shows "WIND <<<" on the
            // banner, otherwise "WIND >>>".
            Assert.Equal(dir > 0f ? "WIND <<<" : "WIND >>>", GameObject.Find("Title").GetComponent<TextMeshProUGUI>().text);
            World.EndFight();
            // After the fight the dust force is disabled and zeroed, and the wind object is gone.
            Assert.False(arena.Dust.forceOverLifetime.enabled);
            Assert.Equal(0f, arena.Dust.forceOverLifetime.z.constant);
            Assert.Null(GameObject.Find("RoundModifiersWind"));
        }

        /// <summary>
        /// canFlyInside records the root controller's canFly while OnCollisionEnter runs; the
        /// prefix uses Priority.Last so it sees the state after other prefixes have run.
        /// </summary>
        static bool canFlyInside;
        static void WatchCollision(BodyPart __instance) => canFlyInside = __instance.transform.root.GetComponent<Controller>().canFly;

        [Fact]
        public void Flight_lets_everyone_fly_and_throw_suspends_it_during_collisions_and_restores_own_values()
        {
            Arena arena = World.Fresh();
            // Player 1 starts with its own canFly true and flySpeed 2, so the restore at the end
            // can be told apart from a plain reset.
            P(arena, 1).canFly = true;
            P(arena, 1).flySpeed = 2f;
            Plugin.Modes["Flight"].Value = Mode.Always;
            World.Fight();
            // During the fight every player flies with flySpeed 1, including player 1, whose own 2
            // is overridden.
            Assert.All(arena.Controllers.players, c => Assert.True(c.canFly && c.flySpeed == 1f));

            // Pressing Throw and stepping one frame must leave player 0 without a weapon, so
            // throwing still works while flight is on.
            P(arena, 0).PlayerActions.Throw.WasPressed = true;
            Frames.Step();
            Assert.Null(P(arena, 0).GetComponent<Fighting>().weapon);

            MethodInfo collide = AccessTools.Method(typeof(BodyPart), "OnCollisionEnter");
            new Harmony("tests.flight").Patch(collide, prefix: new HarmonyMethod(typeof(ModifierTests), nameof(WatchCollision)) { priority = Priority.Last });
            BodyPart part = Torso(arena, 0).GetComponent<BodyPart>();
            // Invoking OnCollisionEnter with the floor must see canFly false inside the call and
            // true again after it.
            collide.Invoke(part, new object[] { new Collision(arena.Floor) });
            Assert.False(canFlyInside);
            Assert.True(P(arena, 0).canFly);

            World.EndFight();
            // After the fight player 0 goes back to false and 0, and player 1 to its own true and
            // 2, so each player's values are saved per player.
            Assert.False(P(arena, 0).canFly);
            Assert.Equal(0f, P(arena, 0).flySpeed);
            Assert.True(P(arena, 1).canFly);
            Assert.Equal(2f, P(arena, 1).flySpeed);
        }

        [Fact]
        public void Hurricane_blows_fighters_and_props_rains_and_lightning_strikes_a_marked_spot()
        {
            Arena arena = World.Fresh();
            // A loose crate at (0, 2, 3) stands in the arena so the test can check that props are
            // blown as well as fighters.
            var crate = new GameObject("Crate").AddComponent<Rigidbody>();
            crate.position = new Vector3(0f, 2f, 3f);
            Plugin.Modes["Hurricane"].Value = Mode.Always;
            World.Fight();
            World.Run(1f);
            Assert.NotEqual(Vector3.zero, Torso(arena, 0).velocity);
            Assert.NotEqual(Vector3.zero, crate.velocity);
            Assert.NotNull(GameObject.Find("Rain").GetComponent<ParticleSystem>());

            bool marked = false;
            // Steps up to 360 frames, stopping at the first frame where a HurricaneWarning object
            // exists.
            for (int i = 0; i < 6 * 60 && !marked; i++) { Frames.Step(); marked = GameObject.Find("HurricaneWarning") != null; }
            Assert.True(marked);
            var strikes = World.Field<IList>(typeof(Storm), "strikes");
            // The first pending strike's At point is read through Traverse.
            Vector3 spot = Traverse.Create(strikes[0]).Field("At").GetValue<Vector3>();
            // Every player is lifted by the amount that puts player 0's torso 0.5 above the spot;
            // player 0 is then moved onto the spot in z and player 1 to 10 units past it.
            foreach (Controller c in arena.Controllers.players) c.transform.position += new Vector3(0f, spot.y + 0.5f - Torso(arena, 0).position.y, 0f);
            P(arena, 0).transform.position += new Vector3(0f, 0f, spot.z - Torso(arena, 0).position.z);
            P(arena, 1).transform.position += new Vector3(0f, 0f, spot.z + 10f - Torso(arena, 1).position.z);
            float before0 = Health(arena, 0).health, before1 = Health(arena, 1).health;
            // After 1.2 seconds player 0 must have lost exactly 30 health, player 1 none, and the
            // thunder source must have played.
            World.Run(1.2f);
            Assert.Equal(before0 - 30f, Health(arena, 0).health);
            Assert.Equal(before1, Health(arena, 1).health);
            Assert.NotEmpty(World.Field<AudioSource>(typeof(Storm), "thunderSrc").played);
            World.EndFight();
            Assert.Null(GameObject.Find("RoundModifiersHurricane"));
        }

        [Fact]
        public void Hurricane_sounds_come_from_the_config_folder_and_an_unreadable_file_is_skipped()
        {
            World.Round(Modifier.Hurricane);
            // Running 0.2 seconds gives the storm time to load its clips; exactly one thunder
            // clip, of 11025 samples, must be kept.
            World.Run(0.2f);
            var thunder = World.Field<List<AudioClip>>(typeof(Storm), "thunderClips");
            Assert.Single(thunder);
            Assert.Equal(11025, thunder[0].samples);
            World.EndFight();
            // A second fight after EndFight must play a rain clip of 8820 samples, so the sounds
            // are still present in later fights.
            World.Fight();
            AudioSource rain = World.Field<AudioSource>(typeof(Storm), "rainSrc");
            Assert.Equal(8820, rain.clip.samples);
            Assert.True(rain.isPlaying);
        }

        [Fact]
        public void IceRink_turns_the_map_to_ice_freezes_lava_and_gives_slides_back_their_speed()
        {
            Arena arena = World.Fresh();
            // The floor's renderer material and the backdrop sprite colour are saved before the
            // fight, so the restore can be checked by identity and by value.
            Material floor = arena.Floor.GetComponent<Renderer>().sharedMaterial;
            Color backdrop = arena.Map.GetComponentInChildren<SpriteRenderer>().color;
            Plugin.Modes["IceRink"].Value = Mode.Always;
            World.Fight();
            // The ice physics material has a dynamic friction of 0.02 and a bounciness of 0.1, the
            // floor turns bluer, the backdrop is tinted, and run force drops to 0.4.
            Assert.Equal(0.02f, arena.Floor.sharedMaterial.dynamicFriction);
            Assert.Equal(0.1f, arena.Floor.sharedMaterial.bounciness);
            Assert.True(arena.Floor.GetComponent<Renderer>().sharedMaterial.color.b > floor.color.b);
            Assert.NotEqual(backdrop, arena.Map.GetComponentInChildren<SpriteRenderer>().color);
            Assert.NotNull(GameObject.Find("Wash"));
            Assert.NotNull(GameObject.Find("Frost"));
            Assert.Equal(0.4f, P(arena, 0).GetComponent<Movement>().forceMultiplier, 4);

            var leg = P(arena, 0).GetComponentInChildren<CheckForGroundCollision>();
            // A leg touching lava must not kill, and the lava keeps its "Lava" tag, so freezing
            // works without retagging.
            leg.Collide(new Collision(arena.Lava));
            Assert.False(P(arena, 0).GetComponent<CharacterInformation>().isDead);
            Assert.Equal("Lava", arena.Lava.tag);

            // A torso pushed at 10 along z must be faster than that after 2 seconds, and the
            // scrape sound and sparkle particles must be active.
            Torso(arena, 0).velocity = new Vector3(0f, 0f, 10f);
            World.Run(2f);
            Assert.True(Torso(arena, 0).velocity.z > 10f);
            Assert.True(World.Field<AudioSource>(typeof(Ice), "scrape").volume > 0.2f);
            Assert.True(GameObject.Find("Sparkle").GetComponent<ParticleSystem>().emittedCount > 0);

            World.EndFight();
            // After the fight the floor's physics material is the one named Ground again, the
            // renderer holds the very same material object, the backdrop colour is back, force is
            // 1 and lava kills again.
            Assert.Equal("Ground", arena.Floor.sharedMaterial.name);
            Assert.Same(floor, arena.Floor.GetComponent<Renderer>().sharedMaterial);
            Assert.Equal(backdrop, arena.Map.GetComponentInChildren<SpriteRenderer>().color);
            Assert.Equal(1f, P(arena, 0).GetComponent<Movement>().forceMultiplier, 4);
            leg.Collide(new Collision(arena.Lava));
            Assert.True(P(arena, 0).GetComponent<CharacterInformation>().isDead);
        }

        [Fact]
        public void Ice_never_freezes_lava_in_a_network_match()
        {
            Arena arena = World.Round(Modifier.IceRink);
            // With IsNetworkMatch set after the round starts, touching lava must still kill.
            MatchmakingHandler.IsNetworkMatch = true;
            P(arena, 0).GetComponentInChildren<CheckForGroundCollision>().Collide(new Collision(arena.Lava));
            Assert.True(P(arena, 0).GetComponent<CharacterInformation>().isDead);
        }

        [Fact]
        public void LavaRising_warns_then_rises_and_kills_players_it_reaches()
        {
            Arena arena = World.Round(Modifier.LavaRising);
            // After 3 seconds everyone is still alive during the warning; by 16 seconds in total
            // every player must be dead.
            World.Run(3f);
            Assert.All(arena.Controllers.players, c => Assert.False(c.GetComponent<CharacterInformation>().isDead));
            World.Run(13f);
            Assert.All(arena.Controllers.players, c => Assert.True(c.GetComponent<CharacterInformation>().isDead));
            World.EndFight();
            Assert.Null(GameObject.Find("RoundModifiersLava"));
        }

        [Fact]
        public void HotPotato_gives_the_bomb_out_passes_it_on_touch_and_blows_up_its_holder()
        {
            Arena arena = World.Round(Modifier.HotPotato);
            // After 2 seconds a holder must be set and the Bomb active; the label shows the fuse
            // rounded up, so a fuse of 7.2 reads "8".
            World.Run(2f);
            var holder = World.Field<Controller>(typeof(Potato), "holder");
            Assert.NotNull(holder);
            Assert.True(GameObject.Find("Bomb").activeSelf);
            float fuse = World.Field<float>(typeof(Potato), "fuse");
            Assert.Equal(Mathf.CeilToInt(fuse).ToString(), World.Field<TextMeshProUGUI>(typeof(Potato), "label").text);

            Controller other = holder == P(arena, 0) ? P(arena, 1) : P(arena, 0);
            // Moving the other player onto the holder and running 0.5 seconds must hand the bomb
            // over.
            other.transform.position = holder.transform.position;
            World.Run(0.5f);
            Assert.Same(other, World.Field<Controller>(typeof(Potato), "holder"));

            // Another 11 seconds must leave exactly one dead player, logged with a 1-based number
            // (playerID + 1), and the survivor's torso must be moving upward from the blast.
            World.Run(11f);
            Controller victim = arena.Controllers.players.Single(c => c.GetComponent<CharacterInformation>().isDead);
            Controller survivor = arena.Controllers.players.Single(c => c != victim);
            Assert.Contains("Info: Hot Potato: P" + (victim.playerID + 1) + " blew up.", World.Log);
            Assert.True(Torso(arena, survivor.playerID).velocity.y > 0f);
        }

        [Fact]
        public void LightsOut_darkens_the_view_but_lights_players_flashes_and_explosions()
        {
            Arena arena = World.Round(Modifier.LightsOut);
            // One frame lets the darkness texture be drawn; its corner cell must be dark (alpha
            // above 200) and the cell over player 0's torso lit (below 60).
            Frames.Step();
            var tex = World.Field<Texture2D>(typeof(Darkness), "tex");
            Color32[] px = tex.GetPixels32();
            Assert.True(px[0].a > 200);
            Assert.True(Lit(arena.Camera, px, Torso(arena, 0).position) < 60);

            // The point (0, 10, 12) starts dark; an explosion is set off there, and the flare
            // count taken afterwards must grow by exactly one when player 0 fires.
            var far = new Vector3(0f, 10f, 12f);
            Assert.True(Lit(arena.Camera, px, far) > 200);
            var boom = new GameObject("Boom").AddComponent<Explosion>();
            boom.transform.position = far;
            boom.Explode();
            int flares = World.Field<IList>(typeof(Darkness), "flares").Count;
            P(arena, 0).GetComponent<Fighting>().weapon.ActuallyShoot();
            Assert.Equal(flares + 1, World.Field<IList>(typeof(Darkness), "flares").Count);
            Frames.Step();
            // After one more frame the far point must be lit below 200, and at least one bullet
            // must be tracked.
            Assert.True(Lit(arena.Camera, tex.GetPixels32(), far) < 200);
            Assert.NotEmpty(World.Field<IList>(typeof(Darkness), "bullets"));

            World.EndFight();
            Assert.Null(GameObject.Find("RoundModifiersDarkness"));
        }

        // The darkness alpha of the grid cell over a world point (the grid is 192x108, 10% larger than the view).
        static int Lit(Camera cam, Color32[] px, Vector3 world)
        {
            // The viewport offset from the centre is divided by 1.1 for the larger grid and then
            // scaled to 192 by 108; viewport (0.5, 0.5) gives cell (96, 54) and index 54 * 192 +
            // 96 = 10464, while viewport x 1.0 gives (0.5 / 1.1 + 0.5) * 192, which is about 183.
            Vector3 v = cam.WorldToViewportPoint(world);
            int x = (int)(((v.x - 0.5f) / 1.1f + 0.5f) * 192), y = (int)(((v.y - 0.5f) / 1.1f + 0.5f) * 108);
            return px[y * 192 + x].a;
        }

        [Fact]
        public void Ricochet_makes_bullets_bounce_three_times_with_a_ping_and_logs_the_counts()
        {
            Arena arena = World.Round(Modifier.Ricochet);
            // One shot and one second later the bullet must be gone, and the last clip played must
            // be RicochetPing.
            P(arena, 0).GetComponent<Fighting>().weapon.ActuallyShoot();
            World.Run(1f);
            Assert.Null(GameObject.Find("Bullet"));
            Assert.Equal("RicochetPing", World.Field<AudioSource>(typeof(Ricochet), "src").played.Last().name);
            World.EndFight();
            // The summary is logged at EndFight: 1 bullet, 1 armed and 3 bounces.
            Assert.Contains("Info: Ricochet: 1 bullets, 1 armed, 3 bounces.", World.Log);
        }

        /// <summary>
        /// standDistance records the head-to-ground distance as Stand sees it, through a
        /// last-priority prefix.
        /// </summary>
        static float standDistance;
        static void WatchStand(Standing __instance) => standDistance = __instance.GetComponent<CharacterInformation>().shortestDistanceFromHeadToGround;

        [Fact]
        public void GiantsTiny_makes_a_giant_and_a_tiny_with_their_speed_damage_and_standing_height()
        {
            Arena arena = World.Round(Modifier.GiantsTiny);
            // The giant is found by an exact scale of 1.5 and the tiny by 0.62 within 1e-4,
            // because 0.62 need not come out exactly; Single requires exactly one of each.
            Controller giant = arena.Controllers.players.Single(c => c.transform.localScale.x == 1.5f);
            Controller tiny = arena.Controllers.players.Single(c => Mathf.Abs(c.transform.localScale.x - 0.62f) < 1e-4f);
            Joint neck = giant.GetComponentInChildren<Head>().GetComponent<Joint>();
            // The giant's neck joint anchor must be (0, 0.3, 0) with an inertia tensor of 0.1 on
            // each axis; run force is 0.85 for the giant and 1.3 for the tiny.
            Assert.Equal(new Vector3(0f, 0.3f, 0f), neck.anchor);
            Assert.Equal(new Vector3(0.1f, 0.1f, 0.1f), neck.GetComponent<Rigidbody>().inertiaTensor);
            Assert.Equal(0.85f, giant.GetComponent<Movement>().forceMultiplier, 4);
            Assert.Equal(1.3f, tiny.GetComponent<Movement>().forceMultiplier, 4);

            // From 100 health, 20 damage costs the giant 10 and the tiny 30.
            Hit(arena, giant.playerID, 20f);
            Hit(arena, tiny.playerID, 20f);
            Assert.Equal(90f, giant.GetComponent<HealthHandler>().health);
            Assert.Equal(70f, tiny.GetComponent<HealthHandler>().health);

            new Harmony("tests.stand").Patch(AccessTools.Method(typeof(Standing), "Stand"), prefix: new HarmonyMethod(typeof(ModifierTests), nameof(WatchStand)) { priority = Priority.Last });
            giant.GetComponent<Standing>().Stand();
            // Inside Stand the distance must read 1 while it stays 1.5 outside, so the scaled
            // height is swapped only for that call.
            Assert.Equal(1f, standDistance, 4);
            Assert.Equal(1.5f, giant.GetComponent<CharacterInformation>().shortestDistanceFromHeadToGround);
        }

        [Fact]
        public void Sizes_stay_after_the_fight_and_revert_on_the_next_fight_or_a_scene_load()
        {
            Arena arena = World.Round(Modifier.GiantsTiny);
            // After EndFight and a frame the giant keeps its 1.5 scale; a new fight with
            // GiantsTiny Off resets every scale to one and every force to 1.
            World.EndFight();
            Frames.Step();
            Assert.Equal(1.5f, arena.Controllers.players.Max(c => c.transform.localScale.x));
            Plugin.Modes["GiantsTiny"].Value = Mode.Off;
            World.Fight();
            Assert.All(arena.Controllers.players, c => Assert.Equal(Vector3.one, c.transform.localScale));
            Assert.All(arena.Controllers.players, c => Assert.Equal(1f, c.GetComponent<Movement>().forceMultiplier, 4));

            arena = World.Round(Modifier.GiantsTiny);
            World.EndFight();
            // DontDestroyOnLoad keeps the controllers alive through LoadScene, so the test can
            // check that loading a scene resets their scale; they are destroyed at the end because
            // that call keeps them alive.
            foreach (Controller c in arena.Controllers.players) Object.DontDestroyOnLoad(c);
            SceneManager.LoadScene("Next");
            Assert.All(arena.Controllers.players, c => Assert.Equal(Vector3.one, c.transform.localScale));
            foreach (Controller c in arena.Controllers.players) Object.Destroy(c.gameObject);
        }

        [Fact]
        public void Earthquake_shakes_props_and_players_and_drops_platforms_that_are_put_back()
        {
            Arena arena = World.Fresh();
            var crate = new GameObject("Crate").AddComponent<Rigidbody>();
            // Platform positions are saved before the quake so that each can be compared after the
            // fight.
            Vector3[] platforms = arena.Platforms.Select(p => p.transform.position).ToArray();
            Plugin.Modes["Earthquake"].Value = Mode.Always;
            World.Fight();
            // After 30 seconds the torso, the crate and the screen must all be shaking, and at
            // least one platform must have been given a Rigidbody to fall.
            World.Run(30f);
            Assert.NotEqual(Vector3.zero, Torso(arena, 0).velocity);
            Assert.NotEqual(Vector3.zero, crate.velocity);
            Assert.NotEqual(Vector3.zero, ScreenshakeHandler.Instance.shake);
            Assert.Contains(arena.Platforms, p => p.GetComponent<Rigidbody>() != null);
            World.EndFight();
            // Each platform must be back at its saved position, without a Rigidbody and active.
            for (int i = 0; i < platforms.Length; i++)
            {
                Assert.Equal(platforms[i], arena.Platforms[i].transform.position);
                Assert.Null(arena.Platforms[i].GetComponent<Rigidbody>());
                Assert.True(arena.Platforms[i].gameObject.activeSelf);
            }
        }

        [Fact]
        public void BigHeads_scales_heads_and_head_sprites_by_2_1_keeping_the_neck_joint()
        {
            Arena arena = World.Round(Modifier.BigHeads);
            Transform head = P(arena, 0).GetComponentInChildren<Head>().transform;
            Transform sprite = P(arena, 0).GetComponentInChildren<HeadRenderer>().transform;
            // lossyScale is the world scale, so the head sprite must end up at 2.1 overall; the
            // neck anchor stays (0, 0.3, 0) with autoConfigureConnectedAnchor off, and EndFight
            // must bring both scales back to one.
            Assert.Equal(Vector3.one * 2.1f, head.localScale);
            Assert.Equal(Vector3.one * 2.1f, sprite.lossyScale);
            Assert.Equal(new Vector3(0f, 0.3f, 0f), head.GetComponent<Joint>().anchor);
            Assert.False(head.GetComponent<Joint>().autoConfigureConnectedAnchor);
            World.EndFight();
            Assert.Equal(Vector3.one, head.localScale);
            Assert.Equal(Vector3.one, sprite.lossyScale);
        }
    }
}
