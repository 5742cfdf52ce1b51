using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Belvefen.Zombies.Tutorial
{
    public enum TutorialTip
    {
        None = -1,

        Introduction = 0,
        
        PlaceTile,
        PlaceTileNext,
        PlaceTileNextPoke1,
        PlaceTileNextPoke2,
        PlaceTileNextPoke3,
        
        PopulateTile,
        PopulateTileNext,
        PopulateTileNextPoke1,
        PopulateTileNextPoke2,
        PopulateTileNextPoke3,

        CardsDrawn,
        CardsInPlay,

        RollForMovement,
        RollForMovement2,
        RollForMovement3,
        SelectPath,
        StartMoving,
        
        RollForCombat,
        RollForCombat2,
        RollForCombat3,

        Combat,
        CombatPoke1,
        CombatPoke2,
        CombatPoke3,
        FightPoke1,
        FightPoke2,
        FightPoke3,
        RollForZombies,
        RollForZombies2,
        RollForZombies3,
        MoveZombie,
        DiscardCard1,
        DiscardCard2,
        DiscardCard3,
        PlayLocationCard1,
        PlayLocationCard2,
        PlayLocationCard3,

        EndTurn,
        EndTurnPoke1,
        EndTurnPoke2,
        EndTurnPoke3,
        TurnPhase1,
        TurnPhase2
    }

    public struct PointOfInterest
    {
        public Vector2 Location;
        public long Delay;
        public long Duration;
    }

    public struct TutorialTipData
    {
        public const int NUM_TUTORIAL_TIPS = 39;

        [ContentSerializer(Optional = true)]
        public string Text;
        public List<PointOfInterest> Points;

        [ContentSerializer(Optional = true)]
        public bool PoiRequired;
    }
}
