/*
 * Runs a mod's startup the way the game and engine would, then builds combat creatures, a merchant
 * room and rest-site characters for the players named on the command line, and prints which
 * skeleton resource and animation each one's sprite ended up with. LoadMod finds the mod assembly
 * from the manifest beside the program, StartEngine calls the mod's engine entry and keeps the
 * node-ready callback it fills in, and InitMod runs the mod's initializers. Ready can deliver
 * _Ready calls, children before parents, only after those three have run in that order. Look and
 * Report read the first Spine sprite found at or below a node.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Godot;
using Godot.NativeInterop;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Modding;
using MegaCrit.Sts2.Core.Models.Characters;
using MegaCrit.Sts2.Core.Nodes.Combat;
using MegaCrit.Sts2.Core.Nodes.RestSite;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using MegaCrit.Sts2.Core.Nodes.Screens.Shops;

namespace Example
{
    /// <summary>The host's part: the game's mod loader and the engine.</summary>
    public static unsafe class Host
    {
        /// <summary>
        /// The animations that Main gives each sprite it builds; has_animation answers true only
        /// for names in the list a sprite was built with.
        /// </summary>
        public static readonly string[] GameAnimations = { "idle_loop", "relaxed_loop", "overgrowth_loop", "hive_loop", "glory_loop" };

        /// <summary>
        /// Slot zero of the managed callback table, copied by StartEngine after a successful start;
        /// Ready calls it, and it stays null until then.
        /// </summary>
        private static delegate* unmanaged<IntPtr, void> _readyNode;

        public static int Main(string[] args)
        {
            // Example: "example 1 Ironclad Monster" passes; "example one Silent" fails the number
            // check and "example 1 Defect" fails the name check, and each prints usage and returns
            // 1.
            if (args.Length < 2 || !int.TryParse(args[0], out var act) || args.Skip(1).Except(["Ironclad", "Silent", "Monster"]).Any())
            {
                Console.Error.WriteLine("usage: example ACT CHARACTER... (ACT a whole number; CHARACTER Ironclad, Silent or Monster)");
                return 1;
            }

            var mod = LoadMod();
            // The one-slot table that the mod's entry fills with its callback; stackalloc keeps it
            // in Main's frame, which outlives every later call.
            var managedCallbacks = stackalloc IntPtr[1];
            var started = StartEngine(mod, (IntPtr)managedCallbacks);
            Console.WriteLine($"engine start: {started == godot_bool.True}");
            if (started != godot_bool.True)
            {
                return 1;
            }

            InitMod(mod);
            // A Monster becomes a null player, so "1 Ironclad Monster" gives [Ironclad player in
            // act 1, null].
            var players = args.Skip(1).Select(name => name == "Monster" ? null : Player(name == "Ironclad" ? new Ironclad() : new Silent(), act)).ToList();
            // The null entry still gets a combat creature, one with no player behind it.
            players.ForEach(player => Report("combat", player, Ready(Creature(player, GameAnimations))));
            // Nulls are dropped before the merchant room, whose children are paired with players
            // by position, and before the rest site, which needs a player.
            players.RemoveAll(player => player == null);
            var room = Ready(MerchantRoom(players, GameAnimations));
            // MerchantRoom added one merchant child per player in list order, so a child's index
            // is its player's index.
            room.GetChildren().ForEach(merchant => Report("merchant", players[merchant.GetIndex()], merchant));
            players.ForEach(player => Report("rest site", player, Ready(WithSprite(new NRestSiteCharacter { Player = player }, GameAnimations))));
            return 0;
        }

        public static Assembly LoadMod()
        {
            var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Test.json"))).RootElement;
            var dll = Path.Combine(AppContext.BaseDirectory, manifest.GetProperty("id").GetString() + ".dll");
            // When the manifest says there is no DLL, null is returned and the id's DLL is never
            // loaded.
            return manifest.GetProperty("has_dll").GetBoolean() ? Assembly.LoadFrom(dll) : null;
        }

        /// <summary>Calls the mod's managed entry through its function pointer, as the engine does.</summary>
        public static godot_bool StartEngine(Assembly mod, IntPtr managedCallbacks)
        {
            // The mod's entry is a non-public static method; its raw function pointer is called as
            // the engine would call it, with the program's own handle, the managed table, a
            // one-slot engine table and the slot size.
            var entry = mod.GetType("GodotPlugins.Game.Main").GetMethod("InitializeFromGameProject", BindingFlags.NonPublic | BindingFlags.Static);
            var start = (delegate* unmanaged<IntPtr, IntPtr, IntPtr, int, godot_bool>)entry.MethodHandle.GetFunctionPointer();
            var engineCallbacks = stackalloc IntPtr[1];
            var started = start(NativeLibrary.GetMainProgramHandle(), managedCallbacks, (IntPtr)engineCallbacks, sizeof(IntPtr));
            if (started == godot_bool.True)
            {
                // Only a successful start leaves a callback to read in slot zero; on failure
                // _readyNode keeps whatever it held before.
                _readyNode = *(delegate* unmanaged<IntPtr, void>*)managedCallbacks;
            }

            return started;
        }

        public static void InitMod(Assembly mod)
        {
            foreach (var type in mod.GetTypes().Where(type => type.IsDefined(typeof(ModInitializerAttribute))))
            {
                type.GetMethod(type.GetCustomAttribute<ModInitializerAttribute>().MethodName).Invoke(null, null);
            }
        }

        /// <summary>Readies the children, then the node, through the managed callback, as the engine does.</summary>
        public static T Ready<T>(T node) where T : Node
        {
            // Children are readied first, recursively, so a parent's _Ready runs after every node
            // below it.
            node.GetChildren().ForEach(child => Ready(child));
            // A GCHandle turns the managed node into a pointer the unmanaged callback can carry;
            // it is freed as soon as the call returns.
            var handle = GCHandle.Alloc(node);
            _readyNode(GCHandle.ToIntPtr(handle));
            handle.Free();
            return node;
        }

        public static Player Player(CharacterModel character, int act)
        {
            return new Player { Character = character, RunState = new RunState { CurrentActIndex = act } };
        }

        public static NCreature Creature(Player player, params string[] animations)
        {
            var visuals = new NCreatureVisuals();
            visuals.AddChild(new SpineSprite(animations) { Name = "Visuals" });
            var creature = new NCreature { Entity = new Creature { Player = player } };
            creature.AddChild(visuals);
            return creature;
        }

        public static NMerchantRoom MerchantRoom(List<Player> players, params string[] animations)
        {
            var room = NMerchantRoom.Open(players);
            players.ForEach(player => room.AddChild(WithSprite(new NMerchantCharacter(), animations)));
            return room;
        }

        public static T WithSprite<T>(T node, params string[] animations) where T : Node
        {
            node.AddChild(new SpineSprite(animations));
            return node;
        }

        public static SpineSprite Sprite(Node node)
        {
            // Depth first: the node itself if it is a sprite, otherwise the first sprite in the
            // first child subtree that has one; the lazy Select stops there, and the result is
            // null when no sprite exists.
            return node as SpineSprite ?? node.GetChildren().Select(Sprite).FirstOrDefault(sprite => sprite != null);
        }

        /// <summary>The skeleton resource's path and the animation of the first sprite at or below the node.</summary>
        public static (string, string, bool) Look(Node node)
        {
            var sprite = Sprite(node);
            var state = sprite.get_animation_state();
            // The skeleton path is null when the sprite has no skeleton resource set.
            return (sprite.Get("skeleton_data_res").As<Resource>()?.ResourcePath, state.Animation, state.Loop);
        }

        private static void Report(string place, Player player, Node node)
        {
            var (skeleton, animation, loop) = Look(node);
            // Example: an untouched monster sprite prints "combat Monster: its own skeleton, its
            // own animation".
            Console.WriteLine($"{place} {player?.Character.GetType().Name ?? "Monster"}: {skeleton ?? "its own skeleton"}, {animation ?? "its own animation"}{(loop ? " looping" : "")}");
        }
    }
}
