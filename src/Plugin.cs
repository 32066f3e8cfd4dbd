/*
 * Registers the mod with BepInEx, binds four settings, applies every Harmony patch in the assembly
 * and creates a hidden GameObject that hosts CombatInput. Log and the settings are set before the
 * patches and the runner exist, because other classes read them through these static fields.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CombatMode
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "Alrora.CombatMode";
        public const string Name = "CombatMode";
        public const string Version = "1.0.0";

        internal static ManualLogSource Log;

        internal static ConfigEntry<Key> StanceKey;
        internal static ConfigEntry<float> PunchCooldown;
        internal static ConfigEntry<float> KnockbackDistance;
        internal static ConfigEntry<float> KnockbackHop;

        private void Awake()
        {
            Log = Logger;

            // Bind returns the value saved in the config file when there is one, and the default
            // given here otherwise.
            StanceKey = Config.Bind("Controls", "Stance key", Key.LeftAlt, "Hold this key to enter the combat stance. Punch with the left mouse button while holding it.");
            
            // AcceptableValueRange keeps the saved value within 0.1 to 3 seconds.
            PunchCooldown = Config.Bind("Controls", "Punch cooldown", 0.45f, new ConfigDescription("Minimum time (seconds) between two punches.", new AcceptableValueRange<float>(0.1f, 3f)));
            
            KnockbackDistance = Config.Bind("Punch", "Knockback distance", 1.5f, new ConfigDescription("How far (in meters, roughly) enemies and players you hit are pushed back. 0 disables knockback.", new AcceptableValueRange<float>(0f, 10f)));
            
            KnockbackHop = Config.Bind("Punch", "Knockback hop height", 0.2f, new ConfigDescription("Height (in meters) of the little hop a player does when knocked back. 0 disables the hop.", new AcceptableValueRange<float>(0f, 1f)));

            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

            var runner = new GameObject("CombatMode.Runner");
            // HideAndDontSave keeps the runner out of the hierarchy and out of saved scenes, and
            // DontDestroyOnLoad keeps it alive across scene loads.
            runner.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(runner);
            runner.AddComponent<CombatInput>();

            Log.LogInfo($"{Name} {Version} loaded.");
        }
    }
}
