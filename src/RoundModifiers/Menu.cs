/*
 * Defines the catalogue of round modifiers. Each Modifier carries its display text, a conflict
 * group, a roll weight, optional callbacks for apply, revert, per-frame and per-physics-tick work,
 * and an availability check. All the built-in instances are collected in All. Apply, Revert, Tick
 * and FixedTick only invoke whichever callback is set, so a modifier with none of them does
 * nothing through these methods. Extra lets another plugin append its own modifier to All and bind
 * a config entry for it, either joining an existing group or getting a fresh one.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
namespace RoundModifiers
{
    /// <summary>
    /// The per-modifier config setting; Extra binds each id it adds with Random as the default.
    /// </summary>
    enum Mode { Random, Always, Off }
    class Modifier
    {
        public string Id;
        public string Title;
        public string Sub;
        public int Group; // only one of a group is on at a time
        public System.Action OnApply;
        public System.Action OnRevert;
        public System.Action OnTick; // per frame of the round
        public System.Action OnFixedTick; // per physics tick, for things that apply forces
        public System.Func<bool> CanUse; // whether it can be used right now (map flags, the weapon bag)

        /// <summary>
        /// Defaults to true; the spawn, floor and size modifiers below set it false, and Extra lets
        /// the caller choose.
        /// </summary>
        public bool InRounds = true;
        public float Weight = 1; // how likely it is to be rolled

        /// <summary>
        /// Built-in group ids run from 1 to 13. Extra gives a modifier that joins none of them 100
        /// plus the list's count at that moment, so with the 24 built-ins the first one gets 124
        /// and the next gets 125.
        /// </summary>
        const int Gravity = 1, Spawns = 2, Damage = 3, Speed = 4, Time = 5, Push = 6, Floor = 7, Rise = 8, Bomb = 9, Dark = 10, Bounce = 11, Size = 12, Quake = 13;

        /// <summary>
        /// Grav.Set scales the gravity saved on its first call rather than the current gravity, so
        /// 0.25 stays a quarter of the original even if Set runs again before Reset.
        /// </summary>
        public static readonly Modifier LowGravity = new Modifier
        {
            Id = "LowGravity",
            Title = "LOW GRAVITY",
            Sub = "Everything floats.",
            Group = Gravity,
            OnApply = () => Grav.Set(0.25f),
            OnRevert = Grav.Reset
        };
        public static readonly Modifier HighGravity = new Modifier
        {
            Id = "HighGravity",
            Title = "HIGH GRAVITY",
            Sub = "Everything is heavy.",
            Group = Gravity,
            OnApply = () => Grav.Set(2.2f),
            OnRevert = Grav.Reset
        };
        /// <summary>
        /// No callbacks are set, so Apply, Revert and Tick do nothing for it; CanUse only limits it
        /// to maps that use spawns.
        /// </summary>
        public static readonly Modifier FistsOnly = new Modifier
        {
            Id = "FistsOnly",
            Title = "FISTS ONLY",
            Sub = "No weapons spawn.",
            Group = Spawns,
            InRounds = false,
            CanUse = Spawn.MapUsesSpawns
        };
        public static readonly Modifier WeaponRain = new Modifier
        {
            Id = "WeaponRain",
            Title = "WEAPON RAIN",
            Sub = "Weapons fall all the time.",
            Group = Spawns,
            InRounds = false,
            CanUse = Spawn.MapUsesSpawns
        };
        /// <summary>
        /// Needs both checks to pass: the map must use spawns and a bag must exist for PickOne to
        /// choose from.
        /// </summary>
        public static readonly Modifier OneWeapon = new Modifier
        {
            Id = "OneWeapon",
            Title = "ONE WEAPON",
            Sub = "Every spawn is the same weapon.",
            Group = Spawns,
            InRounds = false,
            OnApply = Spawn.PickOne,
            CanUse = () => Spawn.MapUsesSpawns() && Spawn.HasBag()
        };
        /// <summary>
        /// Each frame, Refill raises bulletsLeft to the weapon's startBullets when it has dropped
        /// below. With no OnRevert, ammo is left as it stands when the modifier ends.
        /// </summary>
        public static readonly Modifier InfiniteAmmo = new Modifier
        {
            Id = "InfiniteAmmo",
            Title = "INFINITE AMMO",
            Sub = "Guns never run dry.",
            Group = Spawns,
            InRounds = false,
            OnTick = Ammo.Refill
        };
        public static readonly Modifier OneHit = new Modifier
        {
            Id = "OneHit",
            Title = "ONE HIT",
            Sub = "Any hit kills.",
            Group = Damage
        };
        public static readonly Modifier Tanks = new Modifier
        {
            Id = "Tanks",
            Title = "TANKS",
            Sub = "Everyone takes a third of the damage.",
            Group = Damage
        };
        public static readonly Modifier Vampire = new Modifier
        {
            Id = "Vampire",
            Title = "VAMPIRE",
            Sub = "Damage you deal heals you.",
            Group = Damage
        };
        /// <summary>
        /// Move.Set first undoes any earlier factors, then multiplies run force by 1.5 on each
        /// Movement and its rigs, and jump by 1. Reset divides those same saved factors back out.
        /// </summary>
        public static readonly Modifier Speedy = new Modifier
        {
            Id = "Speedy",
            Title = "SPEEDY",
            Sub = "Everyone runs faster.",
            Group = Speed,
            OnApply = () => Move.Set(1.5f, 1f),
            OnRevert = Move.Reset
        };
        public static readonly Modifier MoonJump = new Modifier
        {
            Id = "MoonJump",
            Title = "MOON JUMP",
            Sub = "Huge jumps.",
            Group = Speed,
            OnApply = () => Move.Set(1f, 1.6f),
            OnRevert = Move.Reset
        };
        /// <summary>
        /// Clock.Hold sets managerTime to 1.3 every frame, but only while a fight runs unpaused.
        /// Pitch.Hold puts pitches back by itself once paused or down to one player. OnRevert only
        /// restores pitches.
        /// </summary>
        public static readonly Modifier Turbo = new Modifier
        {
            Id = "Turbo",
            Title = "TURBO",
            Sub = "The whole round runs fast.",
            Group = Time,
            OnTick = () => { Clock.Hold(1.3f); Pitch.Hold(1.15f); },
            OnRevert = Pitch.Reset
        };
        /// <summary>
        /// Mirrors Turbo with factors below one: 0.65 for time and 0.85 for pitch.
        /// </summary>
        public static readonly Modifier SlowMo = new Modifier
        {
            Id = "SlowMo",
            Title = "SLOW MOTION",
            Sub = "The whole round runs slow.",
            Group = Time,
            OnTick = () => { Clock.Hold(0.65f); Pitch.Hold(0.85f); },
            OnRevert = Pitch.Reset
        };
        /// <summary>
        /// Gale.Start picks the side at random once per apply. Blow runs on each physics tick and
        /// adds an acceleration of 30 along z to every non-kinematic rigidbody under each player.
        /// </summary>
        public static readonly Modifier Wind = new Modifier
        {
            Id = "Wind",
            Title = "WIND",
            Sub = "A gale blows you sideways.",
            Group = Push,
            OnApply = Gale.Start,
            OnRevert = Gale.Stop,
            OnTick = WindFx.Tick,
            OnFixedTick = Gale.Blow
        };
        /// <summary>
        /// Shares the Speed group with Speedy and MoonJump rather than having its own, so it is
        /// never on alongside them.
        /// </summary>
        public static readonly Modifier Flight = new Modifier
        {
            Id = "Flight",
            Title = "FLIGHT",
            Sub = "Everyone can fly.",
            Group = Speed,
            OnApply = RoundModifiers.Flight.Start,
            OnRevert = RoundModifiers.Flight.Stop,
            OnTick = RoundModifiers.Flight.Tick
        };
        /// <summary>
        /// In the Push group with Wind, and at weight 0.3 it is the least likely of the built-ins.
        /// </summary>
        public static readonly Modifier Hurricane = new Modifier
        {
            Id = "Hurricane",
            Title = "HURRICANE",
            Sub = "Wild winds, rain and lightning strikes.",
            Group = Push,
            Weight = 0.3f,
            OnApply = Storm.Start,
            OnRevert = Storm.Stop,
            OnTick = Storm.Tick,
            OnFixedTick = Storm.Blow
        };
        public static readonly Modifier IceRink = new Modifier
        {
            Id = "IceRink",
            Title = "ICE RINK",
            Sub = "Every floor is ice.",
            Group = Floor,
            InRounds = false,
            OnApply = Ice.Start,
            OnRevert = Ice.Stop,
            OnTick = Ice.Tick,
            OnFixedTick = Ice.FixedTick
        };
        /// <summary>
        /// Lava.Tick does nothing until Start switches it on. After a 3.2 second warning the
        /// surface rises, and outside network matches it kills any alive player whose torso falls
        /// below it.
        /// </summary>
        public static readonly Modifier LavaRising = new Modifier
        {
            Id = "LavaRising",
            Title = "LAVA RISING",
            Sub = "Lava floods up from below.",
            Group = Rise,
            // Rolled less often than most.
            Weight = 0.4f,
            OnApply = () => Lava.Start(),
            OnRevert = Lava.Stop,
            OnTick = Lava.Tick
        };
        public static readonly Modifier HotPotato = new Modifier
        {
            Id = "HotPotato",
            Title = "HOT POTATO",
            Sub = "Touch someone to pass the bomb.",
            Group = Bomb,
            Weight = 0.5f,
            OnApply = Potato.Start,
            OnRevert = Potato.Stop,
            OnTick = Potato.Tick
        };
        public static readonly Modifier LightsOut = new Modifier
        {
            Id = "LightsOut",
            Title = "LIGHTS OUT",
            Sub = "The map goes dark.",
            Group = Dark,
            Weight = 0.5f,
            OnApply = Darkness.Start,
            OnRevert = Darkness.Stop,
            OnTick = Darkness.Tick
        };
        /// <summary>
        /// Has only a revert callback, so applying it runs nothing here.
        /// </summary>
        public static readonly Modifier Ricochet = new Modifier
        {
            Id = "Ricochet",
            Title = "RICOCHET",
            Sub = "Bullets bounce off walls.",
            Group = Bounce,
            OnRevert = RoundModifiers.Ricochet.Stop
        };
        /// <summary>
        /// Shares the Size group with BigHeads, so the two are never on together.
        /// </summary>
        public static readonly Modifier GiantsTiny = new Modifier
        {
            Id = "GiantsTiny",
            Title = "GIANTS & TINY",
            Sub = "Giants are slow and tough, the tiny fast and fragile.",
            Group = Size,
            InRounds = false,
            Weight = 0.6f,
            OnApply = Sizes.Start,
            OnRevert = Sizes.Stop,
            OnFixedTick = Sizes.FixedTick
        };
        public static readonly Modifier Earthquake = new Modifier
        {
            Id = "Earthquake",
            Title = "EARTHQUAKE",
            Sub = "The ground shakes and platforms fall.",
            Group = Quake,
            Weight = 0.4f,
            OnApply = RoundModifiers.Quake.Start,
            OnRevert = RoundModifiers.Quake.Stop,
            OnTick = RoundModifiers.Quake.Tick,
            OnFixedTick = RoundModifiers.Quake.FixedTick
        };
        public static readonly Modifier BigHeads = new Modifier
        {
            Id = "BigHeads",
            Title = "BIG HEADS",
            Sub = "Huge heads: easy headshots.",
            Group = Size,
            InRounds = false,
            OnApply = RoundModifiers.BigHeads.Start,
            OnRevert = RoundModifiers.BigHeads.Stop
        };
        /// <summary>
        /// The order here is the order iteration sees; Extra appends to the end of it at runtime.
        /// </summary>
        public static readonly List<Modifier> All = new List<Modifier> { LowGravity, HighGravity, FistsOnly, WeaponRain, OneWeapon, InfiniteAmmo, OneHit, Tanks, Vampire, Speedy, MoonJump, Turbo, SlowMo, Wind, Flight, Hurricane, IceRink, LavaRising, HotPotato, LightsOut, Ricochet, GiantsTiny, Earthquake, BigHeads };

        /// <summary>
        /// A null callback is skipped, so every one of these is optional.
        /// </summary>
        public void Apply() => OnApply?.Invoke();
        public void Revert() => OnRevert?.Invoke();
        public void Tick() => OnTick?.Invoke();
        public void FixedTick() => OnFixedTick?.Invoke();
        /// <summary>
        /// A modifier with no CanUse always counts as usable.
        /// </summary>
        public bool Usable() => CanUse == null || CanUse();
    }

    /// <summary>From another plugin: <c>RoundModifiers.Extra.Add("CoolStuff", "COOL STUFF", "Blue sky", apply, revert)</c> — and it's a toggle in the config and in the rolls like any other.</summary>
    public static class Extra
    {
        /// <summary>
        /// The conflict group is settled once, when the modifier is added.
        /// </summary>
        public static void Add(
            string id, // must stay unique: it is the config binding's key
            string title,
            string sub,
            System.Action apply,
            System.Action revert = null,
            bool inRounds = true,
            string sameGroupAs = null) // the id of a modifier whose conflict group this one joins
        {
            // Returns silently, adding nothing, when the id is empty, already has a config entry,
            // or no plugin instance exists yet. This keeps All and Modes in step.
            if (string.IsNullOrEmpty(id) || Plugin.Modes.ContainsKey(id) || Plugin.Instance == null) return;
            // An unknown sameGroupAs id finds no sibling and falls through to a fresh group, just
            // as if it had been null.
            var sibling = sameGroupAs != null ? Modifier.All.Find(m => m.Id == sameGroupAs) : null;
            // A unique group when not joining a known one, far out of Modifier's own numbering so it can't collide
            Modifier.All.Add(new Modifier
            {
                Id = id,
                Title = title,
                Sub = sub,
                Group = sibling != null ? sibling.Group : 100 + Modifier.All.Count,
                InRounds = inRounds,
                OnApply = apply,
                OnRevert = revert
            });
            // Binds under the Pool section, with the modifier's subtitle leading the description
            // the config shows.
            Plugin.Modes[id] = Plugin.Instance.Config.Bind(
                "Pool", id, Mode.Random, sub + " Random = can be rolled; Always = every round; Off = never.");
            Plugin.Log.LogInfo("Extra modifier: " + id + ".");
        }
    }
}
