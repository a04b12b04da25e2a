// Stand-in for the game's own assembly: the types and members that the mod and its host call, with
// no game logic.
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Models.Characters;

namespace MegaCrit.Sts2.Core.Modding
{
    /// <summary>Names the method that the game's mod loader calls on the mod's class.</summary>
    public class ModInitializerAttribute(string methodName) : Attribute
    {
        public string MethodName { get; } = methodName;
    }
}

namespace MegaCrit.Sts2.Core.Models.Characters
{
    public abstract class CharacterModel
    {
    }

    public class Ironclad : CharacterModel
    {
    }

    public class Silent : CharacterModel
    {
    }
}

namespace MegaCrit.Sts2.Core.Entities.Players
{
    public class RunState
    {
        public int CurrentActIndex { get; set; }
    }

    public class Player
    {
        public CharacterModel Character { get; set; }

        public RunState RunState { get; set; }
    }
}

namespace MegaCrit.Sts2.Core.Entities.Creatures
{
    public class Creature
    {
        public Player Player { get; set; }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Combat
{
    public class NCreature : Node2D
    {
        public Creature Entity { get; set; }

        public NCreatureVisuals Visuals { get; private set; }

        public override void _Ready()
        {
            Visuals = GetChildren().OfType<NCreatureVisuals>().FirstOrDefault();
        }
    }

    public class NCreatureVisuals : Node2D
    {
        public SpineBody SpineBody => Sprite == null ? null : new SpineBody(Sprite);

        public SpineAnimation SpineAnimation => Sprite == null ? null : new SpineAnimation(Sprite.get_animation_state());

        private SpineSprite Sprite => GetNode<SpineSprite>("%Visuals");
    }

    public class SpineBody(SpineSprite sprite)
    {
        public bool HasAnimation(string animationName) => sprite.has_animation(animationName);
    }

    public class SpineAnimation(SpineAnimationState animationState)
    {
        public void SetAnimation(string animationName, bool loop = true) => animationState.set_animation(animationName, loop);
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Rooms
{
    public class NMerchantRoom : Node
    {
        /// <summary>The players in the order of the room's NMerchantCharacter children.</summary>
#pragma warning disable CS0414 // Read through reflection, as the mod does.
        private List<Player> _players;
#pragma warning restore CS0414

        public static NMerchantRoom Instance { get; private set; }

        public static NMerchantRoom Open(List<Player> players)
        {
            Instance = new NMerchantRoom { _players = players };
            return Instance;
        }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.Screens.Shops
{
    public class NMerchantCharacter : Node2D
    {
        public override void _Ready()
        {
        }
    }
}

namespace MegaCrit.Sts2.Core.Nodes.RestSite
{
    public class NRestSiteCharacter : Node2D
    {
        public Player Player { get; set; }

        public override void _Ready()
        {
        }
    }
}
