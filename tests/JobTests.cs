/*
 * Checks a mod against the host: one shared engine start and mod initialization in the static
 * constructor, then tests that the start fills the callback table and refuses a second start, that
 * three _Ready methods get the mod's Harmony postfixes, and that players' sprites get their
 * character's skeleton and an animation chosen by place and act, while monsters and unpaired
 * merchants keep theirs. Stderr is captured into Errors so that tests can look for logged errors,
 * which is why a test clears it just before the step it checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Example;
using Godot;
using Godot.NativeInterop;
using HarmonyLib;
using MegaCrit.Sts2.Core.Models.Characters;
using MegaCrit.Sts2.Core.Nodes.Combat;
using MegaCrit.Sts2.Core.Nodes.RestSite;
using MegaCrit.Sts2.Core.Nodes.Screens.Shops;
using Xunit;

// The tests share one engine start, the mod's patches and cache, stderr and the skin files.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class JobTests
    {
        private const string IroncladSkin = "res://spineskins/ironclad/skeleton.tres";
        private const string SilentSkin = "res://spineskins/silent/skeleton.tres";
        private static readonly Assembly Mod = Host.LoadMod();
        private static readonly IntPtr ManagedCallbacks = Marshal.AllocHGlobal(IntPtr.Size);
        private static readonly StringWriter Errors = new();
        private static readonly godot_bool Started;

        /// <summary>
        /// Runs once before any test: stderr is redirected first so errors from the start are
        /// captured, and the slot is zeroed so that a nonzero slot later shows the mod filled it.
        /// </summary>
        static JobTests()
        {
            Console.SetError(Errors);
            Marshal.WriteIntPtr(ManagedCallbacks, IntPtr.Zero);
            Started = Host.StartEngine(Mod, ManagedCallbacks);
            Host.InitMod(Mod);
        }

        [Fact]
        public void EngineStartAnswersTrueAndFillsTheCallbackTableThenFalseOnASecondStart()
        {
            Assert.Equal(godot_bool.True, Started);
            Assert.NotEqual(IntPtr.Zero, Marshal.ReadIntPtr(ManagedCallbacks));
            // Clearing here leaves only the second start's output to check; that start gets a
            // fresh table and must answer False with an InvalidOperationException logged.
            Errors.GetStringBuilder().Clear();
            Assert.Equal(godot_bool.False, Host.StartEngine(Mod, Marshal.AllocHGlobal(IntPtr.Size)));
            Assert.Contains("InvalidOperationException", Errors.ToString());
        }

        [Fact]
        public void ModStartPatchesTheThreeReadyMethodsUnderTheModsId()
        {
            foreach (var type in new[] { typeof(NCreature), typeof(NMerchantCharacter), typeof(NRestSiteCharacter) })
            {
                // Each postfix must be owned by the mod's Harmony id, not just be present.
                Assert.Contains(Harmony.GetPatchInfo(type.GetMethod("_Ready")).Postfixes, patch => patch.owner == "sts2.teltalor.spineskintemplate");
            }
        }

        [Fact]
        public void CombatSkinsAPlayersCreatureLeavesAMonsterAndKeepsTheAnimationOfASpriteWithoutIdle()
        {
            Assert.Equal((IroncladSkin, "idle_loop", true), Host.Look(Host.Ready(Host.Creature(Host.Player(new Ironclad(), 0), Host.GameAnimations))));
            // A creature with no player stands for a monster: its sprite keeps no skeleton and no
            // animation.
            Assert.Equal((null, null, false), Host.Look(Host.Ready(Host.Creature(null, Host.GameAnimations))));

            var withoutIdle = Host.Creature(Host.Player(new Silent(), 0), "walk_loop");
            // This sprite lacks idle_loop, so the preset non-looping walk_loop must survive while
            // the skeleton is still swapped.
            Host.Sprite(withoutIdle).get_animation_state().set_animation("walk_loop", false);
            Assert.Equal((SilentSkin, "walk_loop", false), Host.Look(Host.Ready(withoutIdle)));
        }

        [Fact]
        public void MerchantRoomSkinsEachCharacterAsItsPlayerFallsBackToIdleAndLeavesOnePastTheLastPlayer()
        {
            var room = Host.Ready(Host.MerchantRoom([Host.Player(new Ironclad(), 0), Host.Player(new Silent(), 0)], Host.GameAnimations));
            // Children pair with players by position, so each merchant gets its own player's
            // skeleton, with relaxed_loop at the merchant.
            Assert.Equal(new[] { (IroncladSkin, "relaxed_loop", true), (SilentSkin, "relaxed_loop", true) }, room.GetChildren().Select(Host.Look));

            // The first sprite has only idle_loop, so the merchant falls back to it; the child
            // added after it has no player at index 1 and stays untouched.
            room = Host.MerchantRoom([Host.Player(new Ironclad(), 0)], "idle_loop");
            room.AddChild(Host.WithSprite(new NMerchantCharacter(), Host.GameAnimations));
            Assert.Equal(new[] { (IroncladSkin, "idle_loop", true), (null, null, false) }, Host.Ready(room).GetChildren().Select(Host.Look));
        }

        [Theory]
        [InlineData(0, "overgrowth_loop")]
        [InlineData(1, "hive_loop")]
        [InlineData(2, "glory_loop")]
        [InlineData(5, "idle_loop")]
        public void RestSiteGivesEverySpriteTheSkinAndTheActsLoop(int act, string loop)
        {
            var character = Host.WithSprite(new NRestSiteCharacter { Player = Host.Player(new Silent(), act) }, Host.GameAnimations);
            // The second WithSprite gives the character a second sprite, so both must be skinned,
            // not only the first one found.
            Host.Ready(Host.WithSprite(character, Host.GameAnimations));
            Assert.Equal(new[] { (SilentSkin, loop, true), (SilentSkin, loop, true) }, character.GetChildren().Select(Host.Look));
        }

        [Fact]
        public void SkinLoadingServesOneInstanceAndReportsAMissingFileEachTimeWithoutCachingIt()
        {
            var player = Host.Player(new Silent(), 0);
            var skin = Skeleton(Host.Ready(Host.Creature(player, Host.GameAnimations)));
            // Both nodes must hold the very same Resource instance, not two loads of one file.
            Assert.Same(skin, Skeleton(Host.Ready(Host.WithSprite(new NRestSiteCharacter { Player = player }))));

            // Once freed, the skin is looked for again.
            skin.Free();
            var file = Path.Combine(AppContext.BaseDirectory, "spineskins/silent/skeleton.tres");
            Errors.GetStringBuilder().Clear();
            // Moving the file away makes the next load fail; finally moves it back so later tests
            // still find the skin.
            File.Move(file, file + ".away");
            try
            {
                // Readying the creature twice makes two lookups, and each must log the missing
                // path, so a failed load is not cached.
                Assert.Equal((null, null, false), Host.Look(Host.Ready(Host.Ready(Host.Creature(player, Host.GameAnimations)))));
                Assert.Equal(2, Regex.Matches(Errors.ToString(), SilentSkin).Count);
            }
            finally
            {
                File.Move(file + ".away", file);
            }

            // With the file back and the freed instance no longer valid, loading succeeds again.
            Assert.Equal((SilentSkin, "idle_loop", true), Host.Look(Host.Ready(Host.Creature(player, Host.GameAnimations))));
        }

        private static Resource Skeleton(Node node) => Host.Sprite(node).Get("skeleton_data_res").As<Resource>();
    }
}
