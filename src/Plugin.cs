/*
 * The plug-in that BepInEx creates: its setting, its rules and its patches, and the frame's Update.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace GetondabarMod
{
    [BepInPlugin(Guid, "Getondabar", GeneratedVersion.Value)]
    internal sealed class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "Selvevia.Getondabar";

        internal static Plugin Instance { get; private set; }
        internal SharedPetMessages SharedMessages { get; private set; }
        internal RuleStore Store { get; } = new();
        internal bool MessagesEnabled => enabled.Value;
        ConfigEntry<bool> enabled;

        /// <summary>
        /// Instance is set first and PatchAll runs last, so the petting prefix, which reads
        /// Plugin.Instance.SharedMessages, can only run after both are set.
        /// </summary>
        void Awake()
        {
            Instance = this;
            enabled = Config.Bind("General", "MessagesEnabled", true, "Shows the pet messages to everyone.");
            // The rules file is the Guid plus .json in the config folder. When it is missing, the
            // rule list stays empty.
            Store.Load(Path.Combine(Paths.ConfigPath, Guid + ".json"));
            SharedMessages = new SharedPetMessages(this);
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        }

        void Update()
        {
            // Hands each frame to SharedMessages.
            SharedMessages.Update();
        }
    }
}
