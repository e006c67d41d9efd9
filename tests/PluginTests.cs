// Loading, rolling, rounds mode, the banner and Extra.Add, then the rules they rest on.
using System;
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using RoundModifiers;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Expects 24 mode entries, IceRink carried over as Off and Speedy as Random, the chance
        /// keys written with their values, and neither a "[Modifiers]" section nor the key "Gone"
        /// left in the rewritten file.
        /// </summary>
        [Fact]
        public void Load_binds_the_config_carries_old_values_over_patches_and_keeps_a_hidden_director()
        {
            World.Load();
            Assert.Contains("Info: Round Modifiers 1.0.8 loaded.", World.LoadLog);
            Assert.Equal(Mode.Off, World.LoadedModes["IceRink"]);
            Assert.Equal(Mode.Random, World.LoadedModes["Speedy"]);
            Assert.Equal(24, World.LoadedModes.Count);
            Assert.Contains("InNormalMatches = true", World.LoadedFile);
            Assert.Contains("Chance = 25", World.LoadedFile);
            Assert.Contains("DoubleChance = 15", World.LoadedFile);
            Assert.Contains("IceRink = Off", World.LoadedFile);
            Assert.DoesNotContain("[Modifiers]", World.LoadedFile);
            Assert.DoesNotContain("Gone", World.LoadedFile);
            // Counts only the patched methods whose patch owners include Plugin.Guid, so patches
            // made by other Harmony owners in the same process do not change the expected 9.
            Assert.Equal(9, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)));

            World.Fresh();
            // The director and the banner must sit on one "RoundModifiers" object flagged
            // HideAndDontSave.
            GameObject root = GameObject.Find("RoundModifiers");
            Assert.Equal(HideFlags.HideAndDontSave, root.hideFlags);
            Assert.NotNull(root.GetComponent<Director>());
            Assert.NotNull(root.GetComponent<Hud>());

            // A scene load ends the round and undoes its change.
            Vector3 gravity = Physics.gravity;
            World.Round(Modifier.LowGravity);
            // Loading any scene while LowGravity runs must empty Director.Current and put
            // Physics.gravity back to the value captured before the round.
            SceneManager.LoadScene("Next");
            Assert.Empty(Director.Current);
            Assert.Equal(gravity, Physics.gravity);
        }

        [Fact]
        public void Rolling_takes_the_first_Always_of_a_group_then_a_Random_from_another_and_reverts_at_the_end()
        {
            Arena arena = World.Fresh();
            Vector3 gravity = Physics.gravity;
            // Both gravity entries are Always, yet the expected result holds only LowGravity: one
            // Always per group, the first one winning. OneHit, at Random with Chance 100, then
            // joins from another group.
            Plugin.Modes["LowGravity"].Value = Mode.Always;
            Plugin.Modes["HighGravity"].Value = Mode.Always;
            Plugin.Modes["OneHit"].Value = Mode.Random;
            Plugin.Chance.Value = 100;
            World.Fight();
            Assert.Equal(new[] { Modifier.LowGravity, Modifier.OneHit }, Director.Current);
            // The log line joins the ids of the round in pick order with " + ".
            Assert.Contains("Info: Round modifier: LowGravity + OneHit", World.Log);
            World.EndFight();
            Assert.Empty(Director.Current);
            // Equality with the captured gravity shows that EndFight ran LowGravity's revert.
            Assert.Equal(gravity, Physics.gravity);
        }

        [Fact]
        public void Rolling_rules_for_Random_entries_and_the_two_chances()
        {
            // A Random entry of a group that has an Always stands aside.
            World.Fresh();
            Plugin.Modes["LowGravity"].Value = Mode.Always;
            // Even with Chance at 100, the Random HighGravity stays out because LowGravity, in its
            // group, is Always.
            Plugin.Modes["HighGravity"].Value = Mode.Random;
            Plugin.Chance.Value = 100;
            World.Fight();
            Assert.Equal(new[] { Modifier.LowGravity }, Director.Current);

            // Chance 0 rolls no Random, and Off never rolls.
            World.Fresh();
            // Chance is not set after Fresh here, so this case rests on Fresh leaving it at 0, as
            // the comment above states.
            Plugin.Modes["OneHit"].Value = Mode.Random;
            World.Fight();
            Assert.Empty(Director.Current);

            // DoubleChance takes a second one from another group.
            World.Fresh();
            // Two picks must come from different groups, and Speedy is in every pair. The
            // assertions therefore hold only while OneHit, Tanks and Vampire share one group apart
            // from Speedy.
            foreach (string id in new[] { "OneHit", "Tanks", "Vampire", "Speedy" }) Plugin.Modes[id].Value = Mode.Random;
            Plugin.Chance.Value = 100;
            Plugin.DoubleChance.Value = 100;
            // Eight rounds repeat the random draw, so a pair without Speedy would show up in at
            // least one of them.
            for (int round = 0; round < 8; round++)
            {
                World.Fight();
                Assert.Equal(2, Director.Current.Count);
                Assert.Contains(Modifier.Speedy, Director.Current);
                World.EndFight();
            }
        }

        [Fact]
        public void Rolling_skips_unusable_modifiers_and_rolls_nothing_when_not_allowed()
        {
            Arena arena = World.Fresh();
            // With item spawning off, FistsOnly is expected to drop out even though it is Always,
            // while LowGravity, also Always, still runs.
            arena.Map.dontSpawnItems = true;
            Plugin.Modes["FistsOnly"].Value = Mode.Always;
            Plugin.Modes["LowGravity"].Value = Mode.Always;
            World.Fight();
            Assert.Equal(new[] { Modifier.LowGravity }, Director.Current);
            World.EndFight();

            // Each gate is tried alone and reset right after, so an empty result is caused by that
            // gate only: InNormal off, then a network match, then the menu.
            Plugin.InNormal.Value = false;
            World.Fight();
            Assert.Empty(Director.Current);
            World.EndFight();
            Plugin.InNormal.Value = true;

            MatchmakingHandler.IsNetworkMatch = true;
            World.Fight();
            Assert.Empty(Director.Current);
            World.EndFight();
            MatchmakingHandler.IsNetworkMatch = false;

            GameManager.stillInMenu = true;
            World.Fight();
            Assert.Empty(Director.Current);
        }

        [Fact]
        public void A_network_match_or_the_menu_ends_a_running_round()
        {
            Vector3 gravity = Physics.gravity;
            World.Round(Modifier.LowGravity);
            MatchmakingHandler.IsNetworkMatch = true;
            // One frame after the match turns networked, the round must already be over and
            // gravity restored, without waiting for the next roll.
            Frames.Step();
            Assert.Empty(Director.Current);
            Assert.Equal(gravity, Physics.gravity);

            World.Round(Modifier.LowGravity);
            GameManager.stillInMenu = true;
            Frames.Step();
            Assert.Empty(Director.Current);
        }

        [Fact]
        public void A_modifier_whose_Apply_throws_is_logged_and_left_out()
        {
            World.Load();
            // The lambda throws on Apply. The round is then expected to keep LowGravity only, log
            // a warning carrying the exception type and message, and list only LowGravity in the
            // info line.
            Extra.Add("Throws", "THROWS", "Fails to start.", () => throw new InvalidOperationException("no"));
            World.Round(Modifier.LowGravity, Modifier.All.Find(m => m.Id == "Throws"));
            Assert.Equal(new[] { Modifier.LowGravity }, Director.Current);
            Assert.Contains(World.Log, l => l.StartsWith("Warning: Throws failed: System.InvalidOperationException: no"));
            Assert.Contains("Info: Round modifier: LowGravity", World.Log);
        }

        [Fact]
        public void Rounds_mode_is_off_without_the_other_plugin_so_every_modifier_rolls()
        {
            World.Round(Modifier.FistsOnly);
            // With RoundsMatch false, FistsOnly rolls like any other modifier.
            Assert.False(SFQoL.Compat.RoundsMatch);
            Assert.Equal(new[] { Modifier.FistsOnly }, Director.Current);
        }

        [Fact]
        public void Banner_shows_the_titles_pops_in_docks_near_the_top_fades_while_paused_and_hides_at_the_end()
        {
            World.Round(Modifier.LowGravity, Modifier.Speedy);
            // One frame after the round starts, the banner is scaled above 1. Titles join with two
            // spaces around "+", descriptions with three spaces between them.
            Frames.Step();
            TextMeshProUGUI title = GameObject.Find("Title").GetComponent<TextMeshProUGUI>();
            TextMeshProUGUI sub = GameObject.Find("Sub").GetComponent<TextMeshProUGUI>();
            var banner = (RectTransform)title.transform.parent;
            CanvasGroup group = banner.GetComponent<CanvasGroup>();
            Assert.Equal("LOW GRAVITY  +  SPEEDY", title.text);
            Assert.Equal("Everything floats.   Everyone runs faster.", sub.text);
            Assert.True(banner.localScale.x > 1f);

            // After 2.5 seconds the banner must be fully opaque, scaled to 0.32, and at half the
            // parent's height less 60, measured from the parent's centre.
            World.Run(2.5f);
            Assert.Equal(1f, group.alpha);
            Assert.Equal(0.32f, banner.localScale.x, 3);
            float top = ((RectTransform)banner.parent).rect.height * 0.5f - 60f;
            Assert.Equal(top, banner.anchoredPosition.y, 2);

            // Half a second of pause fades the banner to 0, and a single unpaused frame brings it
            // back to 1, so there is no fade back in.
            PauseManager.isPaused = true;
            World.Run(0.5f);
            Assert.Equal(0f, group.alpha);
            PauseManager.isPaused = false;
            Frames.Step();
            Assert.Equal(1f, group.alpha);

            World.EndFight();
            // After EndFight, half a second is enough for the banner to reach alpha 0.
            World.Run(0.5f);
            Assert.Equal(0f, group.alpha);
        }

        [Fact]
        public void Banner_docks_beside_the_match_bar_else_under_the_rounds_scoreboard()
        {
            World.Round(Modifier.LowGravity);
            // The CanvasGroup covers the whole match bar canvas, so the test can fade the bar out
            // later.
            CanvasGroup fade = Bar("MatchTargetBar", "Area", new Vector2(-300f, 400f), new Vector2(200f, 40f)).AddComponent<CanvasGroup>();
            World.Run(2.5f);
            var banner = (RectTransform)GameObject.Find("Title").transform.parent;
            // The bar's centre is at -300 and its width is 200, so its right edge is at -200. The
            // banner docks 4 past that edge, at -196, level with the bar's centre y of 400.
            Assert.Equal(-300f + 100f + 4f, banner.anchoredPosition.x, 2);
            Assert.Equal(400f, banner.anchoredPosition.y, 2);

            // A bar faded out counts as absent; the scoreboard's bar is next.
            fade.alpha = 0f;
            Bar("RoundsScoreboard", "Back", new Vector2(0f, 450f), new Vector2(400f, 60f));
            Frames.Step();
            // Starts from the scoreboard's centre at 450, less 30 (half its 60 height), less the
            // same 4 gap, less 20.8, which gives 395.2.
            Assert.Equal(450f - 30f - 4f - 20.8f, banner.anchoredPosition.y, 2);
        }

        // A screen canvas holding Bar/<part> at the given place, as the game's match bar and scoreboard do.
        static GameObject Bar(string canvas, string part, Vector2 at, Vector2 size)
        {
            // Builds the chain canvas, then "Bar", then the part. SetParent with false keeps local
            // values, so the part's anchoredPosition and sizeDelta are relative to "Bar" exactly
            // as given.
            var root = new GameObject(canvas).AddComponent<Canvas>();
            var bar = new GameObject("Bar", typeof(RectTransform)).transform;
            bar.SetParent(root.transform, false);
            var rect = new GameObject(part, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(bar, false);
            rect.anchoredPosition = at;
            rect.sizeDelta = size;
            return root.gameObject;
        }

        [Fact]
        public void Extra_Add_registers_a_modifier_with_its_Pool_entry_that_rolls_and_reverts()
        {
            World.Load();
            int applied = 0, reverted = 0;
            // sameGroupAs places CoolStuff in LowGravity's group. The counters check that one
            // round runs Apply once and Revert once.
            Extra.Add("CoolStuff", "COOL STUFF", "Blue sky", () => applied++, () => reverted++, sameGroupAs: "LowGravity");
            Modifier cool = Modifier.All.Find(m => m.Id == "CoolStuff");
            Assert.Equal(Modifier.LowGravity.Group, cool.Group);
            Assert.Contains("Info: Extra modifier: CoolStuff.", World.Log);
            World.Round(cool);
            // After the round, the config file on disk holds CoolStuff's mode entry as Always.
            Assert.Contains("CoolStuff = Always", File.ReadAllText(World.ConfigFile));
            Assert.Equal(new[] { cool }, Director.Current);
            World.EndFight();
            Assert.Equal((1, 1), (applied, reverted));
        }

        [Fact]
        public void Extra_Add_ignores_an_empty_or_taken_id_or_a_call_before_the_plugin_and_gives_an_unknown_group_its_own()
        {
            World.Load();
            int count = Modifier.All.Count;
            // The empty id, the taken id and the call made while Plugin.Instance is null must all
            // be ignored. Instance is restored at once so later calls work.
            Extra.Add("", "EMPTY", "", () => { });
            Extra.Add("LowGravity", "TAKEN", "", () => { });
            Plugin instance = Plugin.Instance;
            Plugin.Instance = null;
            Extra.Add("Early", "EARLY", "", () => { });
            Plugin.Instance = instance;
            Assert.Equal(count, Modifier.All.Count);
            // The taken-id call must not replace LowGravity's title.
            Assert.Equal("LOW GRAVITY", Modifier.LowGravity.Title);

            // A sameGroupAs naming no known modifier gives Lonely a group that no other modifier
            // shares.
            Extra.Add("Lonely", "LONELY", "", () => { }, sameGroupAs: "NoSuchModifier");
            Modifier lonely = Modifier.All.Find(m => m.Id == "Lonely");
            Assert.DoesNotContain(Modifier.All, m => m != lonely && m.Group == lonely.Group);
        }
    }
}
