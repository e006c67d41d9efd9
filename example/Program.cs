// The start: loads the plugin as the loader does, then plays rounds as the game does and prints what a player
// would see. Usage: dotnet run --project example -- [rounds]
using System;
using System.Collections.Generic;
using System.IO;
using RoundModifiers;
using TMPro;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int rounds = args.Length > 0 && int.TryParse(args[0], out int n) ? n : 3;
            Loader.Start(Path.Combine(Environment.CurrentDirectory, "BepInEx", "config"));
            for (int round = 1; round <= rounds; round++)
            {
                Arena arena = Arena.Build(players: 3);
                Console.WriteLine("--- Round " + round + " ---");
                GameManager.inFight = true;
                var seen = new List<string>();
                for (int frame = 0; frame < 15 * 60; frame++)
                {
                    Frames.Step();
                    // The players trade a hit every three seconds, and the first one fires now and then.
                    if (frame % 180 == 90) Hit(arena, frame / 180);
                    Weapon gun = arena.Controllers.players[0].GetComponent<Fighting>().weapon;
                    if (frame % 240 == 120 && gun != null) gun.ActuallyShoot();
                    if (frame == 60) seen = Shown();
                }
                GameManager.inFight = false;
                Frames.Step();
                foreach (string text in seen) Console.WriteLine("Shown: " + text);
                foreach (Controller c in arena.Controllers.players)
                {
                    var info = c.GetComponent<CharacterInformation>();
                    Console.WriteLine(c.name + ": health " + c.GetComponent<HealthHandler>().health.ToString("0") + (info.isDead ? ", dead" : ", alive"));
                }
                UnityEngine.SceneManagement.SceneManager.LoadScene("Arena");
            }
        }

        static void Hit(Arena arena, int turn)
        {
            Controller[] players = arena.Controllers.players;
            Controller attacker = players[turn % players.Length], target = players[(turn + 1) % players.Length];
            if (attacker.GetComponent<CharacterInformation>().isDead) return;
            target.GetComponent<HealthHandler>().TakeDamage(20f, attacker, DamageType.Punch, true, target.transform.position, Vector3.forward);
        }

        // The texts on the plugin's canvases that can be seen: not faded out, nor in a faded group.
        static List<string> Shown()
        {
            var texts = new List<string>();
            foreach (TextMeshProUGUI t in UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>())
            {
                bool seen = !string.IsNullOrEmpty(t.text) && t.alpha > 0.01f && t.GetComponentInParent<Canvas>() != null;
                for (Transform p = t.transform; p != null && seen; p = p.parent)
                    seen = p.GetComponent<CanvasGroup>() == null || p.GetComponent<CanvasGroup>().alpha > 0.01f;
                if (seen) texts.Add(t.text);
            }
            return texts;
        }
    }
}
