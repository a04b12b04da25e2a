/*
 * Harmony mod that swaps Spine skeleton data on player character nodes in combat, at the merchant
 * and at rest sites. Init applies the three nested patch classes. Each postfix takes the player's
 * character model type and asks GetSkinData for a skin resource, which GetSkinData looks up from a
 * fixed type-to-path map and memoizes in SkinCache. It then sets skeleton_data_res on the
 * SpineSprite node and starts a looping animation. Characters with no configured path are left
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Modding;
using MegaCrit.Sts2.Core.Models.Characters;
using MegaCrit.Sts2.Core.Nodes.Combat;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using MegaCrit.Sts2.Core.Nodes.RestSite;
using MegaCrit.Sts2.Core.Nodes.Screens.Shops;

namespace Test.Scripts
{
    [ModInitializer(nameof(Init))]
    public static class Entry
    {
        private const string HarmonyId = "sts2.teltalor.spineskintemplate";

        public static void Init()
        {
            // PatchAll scans this assembly for HarmonyPatch-attributed classes, so all three
            // postfixes below are installed by this one call.
            new Harmony(HarmonyId).PatchAll();
        }

        // ============================================================
        // Mod 皮肤资源加载逻辑
        // ============================================================

        /// <summary>
        /// 预先配置角色类型与其 SpineSkinData 资源的物理路径映射。
        /// </summary>
        private static readonly Dictionary<Type, string> CharacterSkinPaths = new()
        {
            { typeof(Ironclad), "res://spineskins/ironclad/skeleton.tres" },
            { typeof(Silent), "res://spineskins/silent/skeleton.tres" }
        };

        /// <summary>
        /// 在内存中的加载缓存字典。
        /// </summary>
        private static readonly Dictionary<Type, Resource> SkinCache = new();

        /// <summary>
        /// 获取并加载对应角色的皮肤（SpineSkinData）资源。
        /// 加入缓存机制，避免重复加载外部文件。
        /// </summary>
        /// <param name="characterType">角色 Model 的类型，例如 typeof(Ironclad)</param>
        /// <returns>加载好的皮肤资源实例，如果未配置或加载失败则返回 null</returns>
        private static Resource GetSkinData(Type characterType)
        {
            // 1. 如果缓存中已有且资源仍然合法，直接返回缓存实例
            if (SkinCache.TryGetValue(characterType, out var cachedSkin) && GodotObject.IsInstanceValid(cachedSkin))
            {
                // IsInstanceValid drops a cached resource the engine has already freed; that entry
                // is then reloaded and overwritten below.
                return cachedSkin;
            }

            // 2. 检查是否已经配置了该角色对应的 .tres 资源路径
            if (!CharacterSkinPaths.TryGetValue(characterType, out var path))
            {
                // Any character type other than the two mapped ones gets null, and every caller
                // then skips the swap.
                return null;
            }

            if (!ResourceLoader.Exists(path))
            {
                // Failures are not cached, so each later call for this character checks the path
                // again and logs again.
                GD.PushError($"[SpineSkinMod] 找不到路径对应的资源: {path}");
                return null;
            }

            // 3. 使用官方的 ResourceLoader.Load 加载对应的 .tres 资源
            // 参数「CacheMode.Reuse」使得引擎底层会自动返回已经实例化到内存中的同路径资源引用
            var skinData = ResourceLoader.Load<Resource>(path, null, ResourceLoader.CacheMode.Reuse);

            // 4. 如果加载成功，存入缓存字典以便下次快速获取
            if (skinData != null)
            {
                GD.Print($"[SpineSkinMod] 成功加载资源: {path}, 类型: {skinData.GetClass()}");
                // Only successful loads are stored, so a null load is retried on the next call.
                SkinCache[characterType] = skinData;
            }

            return skinData;
        }

        // ============================================================
        // 遭遇战渲染补丁：在怪物/角色被实例化时动态替换骨架
        // ============================================================

        /// <summary>
        /// 动态替换怪物/角色骨架和皮肤的 Harmony Patch。
        /// </summary>
        [HarmonyPatch(typeof(NCreature), "_Ready")]
        private static class NCreature_Ready_Patch
        {
            /// <summary>
            /// Runs after the original _Ready has finished, so the node's own setup comes first and
            /// the skin replaces whatever it loaded.
            /// </summary>
            private static void Postfix(NCreature __instance)
            {
                // 1. 获取关联的怪物 Entity 和 角色 Character Model 实例
                var characterModel = __instance?.Entity?.Player?.Character;
                // Creatures whose entity has no player stop here, so only player characters are
                // reskinned.
                if (characterModel == null)
                {
                    return;
                }

                // 2. 获取对应皮肤资源
                var skinData = GetSkinData(characterModel.GetType());
                if (skinData == null)
                {
                    return;
                }

                // 3. 获取 NCreatureVisuals 对应的渲染表示节点
                var visuals = __instance.Visuals;
                if (visuals?.SpineBody == null)
                {
                    return;
                }

                // 4. 核心替换：将原版角色在蓝图或状态下的骨架蓝图 skeleton_data_res 替换为我们 Mod 自定义的资源
                var spineSprite = visuals.GetNode<Node2D>("%Visuals");
                if (spineSprite != null)
                {
                    spineSprite.Set("skeleton_data_res", skinData);
                }

                // 5. 重置为初始 Idle 状态（原版角色为 idle_loop）
                if (visuals.SpineBody.HasAnimation("idle_loop"))
                {
                    // The animation name is checked on SpineBody and set through SpineAnimation,
                    // the visuals wrappers, not on the node whose data was just replaced.
                    visuals.SpineAnimation.SetAnimation("idle_loop", loop: true);
                }
            }
        }

        // ============================================================
        // 商人场景渲染补丁：在商人立绘节点实例化时动态替换骨架
        // ============================================================

        /// <summary>
        /// 动态替换商人渲染节点骨架皮肤的 Harmony Patch。
        /// </summary>
        [HarmonyPatch(typeof(NMerchantCharacter), "_Ready")]
        private static class NMerchantCharacter_Ready_Patch
        {
            private static void Postfix(NMerchantCharacter __instance)
            {
                // 1. 获取所在的商人房间实例
                var merchantRoom = NMerchantRoom.Instance;
                if (merchantRoom == null) return;

                // 2. 提取商人房间的玩家名单私有字段 _players
                var players = Traverse.Create(merchantRoom).Field("_players").GetValue<List<Player>>();
                if (players == null) return;

                // 3. 确定当前商人渲染节点是名单里的第几个玩家（依据 Godot 场景树小孩下标 index）
                var index = __instance.GetIndex();
                if (index >= players.Count) return;

                // 4. 获取该下标玩家的专属角色 Model 类型
                var characterModel = players[index]?.Character;
                if (characterModel == null) return;

                // 5. 获取对应皮肤资源
                var skinData = GetSkinData(characterModel.GetType());
                if (skinData == null) return;

                // 6. 获取挂载在该节点树下的 SpineSprite 节点
                var spineSprite = __instance.GetChildren().FirstOrDefault(c => c.GetClass() == "SpineSprite");
                if (spineSprite == null) return;

                // 7. 覆写皮肤属性 skeleton_data_res
                spineSprite.Set("skeleton_data_res", skinData);

                // 8. 重置商人待机动画（优先 relaxed_loop，否则 idle_loop）
                if (spineSprite.HasMethod("get_animation_state"))
                {
                    // Methods are called by name through Godot's Call, so without
                    // get_animation_state the skeleton is swapped but no animation is set.
                    var animState = spineSprite.Call("get_animation_state").As<GodotObject>();
                    // If has_animation("relaxed_loop") returns true the merchant plays
                    // relaxed_loop; if it returns false, or the sprite has no has_animation
                    // method, idle_loop is used.
                    var idleAnim = spineSprite.HasMethod("has_animation") && spineSprite.Call("has_animation", "relaxed_loop").AsBool() 
                        ? "relaxed_loop" 
                        : "idle_loop";
                        
                    animState?.Call("set_animation", idleAnim, true);
                }
            }
        }

        // ============================================================
        // 篝火休息场景渲染补丁：替换角色皮肤并根据当前幕地图设置专属休息循环
        // ============================================================

        [HarmonyPatch(typeof(NRestSiteCharacter), "_Ready")]
        private static class NRestSiteCharacter_Ready_Patch
        {
            private static void Postfix(NRestSiteCharacter __instance)
            {
                if (__instance.Player?.Character == null) return;

                var skinData = GetSkinData(__instance.Player.Character.GetType());
                // Beyond this check the rest animation is picked from the act index: 0, 1 and 2
                // map to overgrowth_loop, hive_loop and glory_loop. A higher index, or a null
                // RunState giving a null index, falls through to idle_loop.
                if (skinData == null) return;

                // 获取当前幕和地图对应的专属休息 Loop 动画 Key
                string activeRestAnim = __instance.Player.RunState?.CurrentActIndex switch
                {
                    0 => "overgrowth_loop",
                    1 => "hive_loop",
                    2 => "glory_loop",
                    _ => "idle_loop" // 其他情况使用默认待机动画
                };

                // 遍历子节点自动查找容器内的 SpineSprite
                foreach (var child in __instance.GetChildren())
                {
                    // Unlike the merchant patch, every direct SpineSprite child is reskinned, not
                    // just the first.
                    if (child.GetClass() != "SpineSprite") continue;

                    child.Set("skeleton_data_res", skinData);

                    // A sprite without get_animation_state keeps the new skeleton but gets no rest
                    // animation.
                    if (child.HasMethod("get_animation_state"))
                    {
                        var animState = child.Call("get_animation_state").As<GodotObject>();
                        animState?.Call("set_animation", activeRestAnim, true);
                    }
                }
            }
        }
    }
}
