/*
 * Defines the tutorial tip ids and the data loaded from content for each tip. TutorialTip numbers
 * the tips in declaration order from Introduction = 0, with None = -1 meaning no tip.
 * TutorialTipData holds a tip's text, the screen points it marks and whether those points are
 * required. Each PointOfInterest gives a location together with a delay and a duration.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Belvefen.Zombies.Tutorial
{
    public enum TutorialTip
    {
        None = -1,

        Introduction = 0,
        
        /// <summary>
        /// Each name after Introduction is one more than the one before. PlaceTile is 1,
        /// PopulateTile is 6, CardsDrawn is 11, and TurnPhase2 ends the list at 43.
        /// </summary>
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
        TurnPhase2,

        // Second names for the tips above: settings files written while the HUD used them
        // hold completed tips under these names, so they stay for Prefs.Load to read
        NONE = None,
        /// <summary>
        /// Each second name takes its target's number, so Enum.Parse on either name gives the same
        /// value. Turning a value back into text may yield either name, so compare values, not
        /// strings.
        /// </summary>
        TurnBegin = Introduction,
        TILE_PLACEMENT_TUTORIAL_HELP = PlaceTile,
        TILE_PLACEMENT_TUTORIAL_OTHERLOCATIONS = PlaceTileNext,
        TILE_PLACEMENT_TUTORIAL_ROTATE = PlaceTileNextPoke1,
        /// <summary>
        /// Not every tip has a second name. PlaceTileNextPoke2, PopulateTileNextPoke2, CombatPoke2,
        /// FightPoke2 and the three EndTurnPoke tips parse only under their primary name.
        /// </summary>
        TILE_PLACEMENT_TUTORIAL_CONFIRM = PlaceTileNextPoke3,
        TILE_POPULATION_TUTORIAL_HELP = PopulateTile,
        TILE_POPULATION_TUTORIAL_CONTINUING = PopulateTileNext,
        TILE_POPULATION_TUTORIAL_SWITCH = PopulateTileNextPoke1,
        TILE_POPULATION_TUTORIAL_DONE = PopulateTileNextPoke3,
        CARD_DRAW_TUTORIAL_REVIEW = CardsDrawn,
        USE_CARD_IN_PLAY = CardsInPlay,
        ROLLING_MOVEMENT_TUTORIAL_INTRO = RollForMovement,
        ROLLING_MOVEMENT_TUTORIAL_ROLL = RollForMovement2,
        ROLLING_MOVEMENT_TUTORIAL_COWERS = RollForMovement3,
        PERFORMING_MOVEMENT_TUTORIAL = SelectPath,
        MOVEMENT_TUTORIAL_CONTINUE = StartMoving,
        COMBAT_TUTORIAL_INTRO = RollForCombat,
        COMBAT_TUTORIAL_ROLL = RollForCombat2,
        COMBAT_TUTORIAL_COWERS = RollForCombat3,
        COMBAT_TUTORIAL_CHOICE = Combat,
        COMBAT_TUTORIAL_OPTIONS = CombatPoke1,
        COMBAT_TUTORIAL_HEART = CombatPoke3,
        FIRST_CONTACT_TUTORIAL_1 = FightPoke1,
        FIRST_CONTACT_TUTORIAL_3 = FightPoke3,
        SPECIAL_ZOMBIE_ROLLS_TUTORIAL_HELP = RollForZombies,
        SPECIAL_ZOMBIE_ROLLS_TUTORIAL_ROLL = RollForZombies2,
        SPECIAL_ZOMBIE_ROLLS_TUTORIAL_MOVE = RollForZombies3,
        SPECIAL_ZOMBIE_ROLLS_TUTORIAL_ZOMBIE = MoveZombie,
        CARD_DISCARD_TUTORIAL_FULL_HAND = DiscardCard1,
        CARD_DISCARD_TUTORIAL_ENDORDER = DiscardCard2,
        CARD_DISCARD_TUTORIAL_QUEUED = DiscardCard3,
        GAMEPLAY_TUTORIAL_CARD_EFFECT = PlayLocationCard1,
        GAMEPLAY_TUTORIAL_MOVEMENT_AUTO = PlayLocationCard2,
        GAMEPLAY_TUTORIAL_MOVEMENT_MANUAL = PlayLocationCard3,
        CARD_DISCARD_TUTORIAL_END = EndTurn,
        GAMEPLAY_FINISHED_TURN_TUTORIAL_COWERS = TurnPhase1,
        GAMEPLAY_FINISHED_TURN_TUTORIAL = TurnPhase2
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
        /// <summary>
        /// This field has no Optional flag, so content for a tip must list its points. Text and
        /// PoiRequired may be left out.
        /// </summary>
        public List<PointOfInterest> Points;

        [ContentSerializer(Optional = true)]
        public bool PoiRequired;
    }
}
