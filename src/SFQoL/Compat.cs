/*
 * Reads static state from another BepInEx plugin by reflection and exposes it as booleans. The
 * plugin key and type names are stored as bytes and turned into strings by Name. Lookups are
 * cached. A failed lookup is retried until frame 1 has passed, so a plugin that is not yet loaded
 * on the first call is still found. Reads sit inside try blocks, so a member of the wrong type
 * yields false.
 */
using System;
using System.Reflection;
using BepInEx;
using Object = UnityEngine.Object;

namespace SFQoL
{
    internal static class Compat
    {
        private static readonly byte[] OtherMod = new byte[] { 41, 46, 51, 57, 49, 60, 51, 61, 50, 46, 116, 41, 46, 51, 57, 49, 40, 53, 47, 52, 62, 41 };
        private static readonly byte[] ModeType = new byte[] { 9, 46, 51, 57, 49, 8, 53, 47, 52, 62, 41, 116, 8, 53, 47, 52, 62, 41, 23, 53, 62, 63 };
        private static readonly byte[] PickType = new byte[] { 9, 46, 51, 57, 49, 8, 53, 47, 52, 62, 41, 116, 25, 59, 40, 62, 10, 51, 57, 49 };

        /// <summary>
        /// XORs each byte with 0x5A to form one character, so the string has the same length as the
        /// array.
        /// </summary>
        private static string Name(byte[] b)
        {
            char[] c = new char[b.Length];
            for (int i = 0; i < b.Length; i++)
            {
                c[i] = (char)(b[i] ^ 0x5A);
            }
            return new string(c);
        }

        /// <summary>
        /// Returns null when the plugin is not loaded or has no instance. Type lookup searches only
        /// that plugin's assembly and returns null rather than throwing.
        /// </summary>
        private static Type OtherType(byte[] name)
        {
            PluginInfo info;
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Name(OtherMod), out info)
                || info.Instance == null)
            {
                return null;
            }
            return info.Instance.GetType().Assembly.GetType(Name(name), false);
        }

        private static bool searched;
        private static FieldInfo modeActive;
        private static PropertyInfo modeArmed;

        // Reflection, so there is no dependency on the mode.
        private static void Find()
        {
            if (searched)
            {
                return;
            }
            Type t = OtherType(ModeType);
            // Marked as searched once the type is found or after the first frame, whichever comes
            // first.
            searched = t != null || UnityEngine.Time.frameCount > 1;
            if (t == null)
            {
                return;
            }
            modeActive = t.GetField("Active", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            modeArmed = t.GetProperty("Armed", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        }

        /// <summary>
        /// True when either the Armed property or the Active field reads true.
        /// </summary>
        public static bool Rounds
        {
            get
            {
                Find();
                try
                {
                    if (modeArmed != null && (bool)modeArmed.GetValue(null, null))
                    {
                        return true;
                    }
                    if (modeActive != null && (bool)modeActive.GetValue(null))
                    {
                        return true;
                    }
                }
                catch
                {
                }
                return false;
            }
        }

        private static bool cardSearched;
        private static FieldInfo cardPicking;

        public static bool CardScreen
        {
            get
            {
                if (!cardSearched)
                {
                    Type t = OtherType(PickType);
                    // Same caching rule as Find: retried only until frame 1 has passed.
                    cardSearched = t != null || UnityEngine.Time.frameCount > 1;
                    if (t != null)
                    {
                        cardPicking = t.GetField("Picking", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    }
                }
                try
                {
                    return cardPicking != null && (bool)cardPicking.GetValue(null);
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Needs Active true and the game not in the menu. Armed is not considered.
        /// </summary>
        public static bool RoundsMatch
        {
            get
            {
                Find();
                try
                {
                    return modeActive != null && (bool)modeActive.GetValue(null) && !GameManager.stillInMenu;
                }
                catch
                {
                }
                return false;
            }
        }

        /// <summary>
        /// Only the runtime type's name is compared.
        /// </summary>
        public static bool IsBotDevice(InControl.InputDevice d)
        {
            return d != null && d.GetType().Name == "BotDevice";
        }
    }
}
