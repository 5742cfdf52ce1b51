/*
 * Shared enumerations for the menu system: touch phases, transition effects and styles, menu item
 * kinds and states, animation direction, and text alignment flags.
 */
using System;

namespace FengShui
{
    public enum TouchType
    {
        Press, Drag, Release,
        // Move is a touch that moved off its item: no input sends it (a touch held on its item is Drag, every frame).
        Move
    }

    public enum TransitionEffect
    {
        SLIDE,
        EASE,
        EASE_BEGIN,
        EASE_END,
        BOUNCE_BEGIN,
        BOUNCE_END,
        FADE
    };

    public enum TransitionStyle
    {
        /// <summary>
        /// The explicit 0 start makes the styles run from 0 to 14 in declaration order, with
        /// TRANSITION_CUSTOM last.
        /// </summary>
        TRANSITION_NONE = 0,
        TRANSITION_SLIDE_UP,
        TRANSITION_EASE_UP,
        TRANSITION_BOUNCE_UP,
        TRANSITION_SLIDE_DOWN,
        TRANSITION_EASE_DOWN,
        TRANSITION_BOUNCE_DOWN,
        TRANSITION_SLIDE_LEFT,
        TRANSITION_EASE_LEFT,
        TRANSITION_BOUNCE_LEFT,
        TRANSITION_SLIDE_RIGHT,
        TRANSITION_EASE_RIGHT,
        TRANSITION_BOUNCE_RIGHT,
        TRANSITION_FADE,
        TRANSITION_CUSTOM
    };

    public enum MenuItemType
    {
        /// <summary>
        /// Starting at -1 makes TYPE_IMAGE 0 and TYPE_BUTTON 5.
        /// </summary>
        TYPE_PLACEMENT = -1,
        TYPE_IMAGE,
        TYPE_PACKED,
        TYPE_TEXT,
        TYPE_MARQUEE_TEXT,
        TYPE_WRAPPED_TEXT,
        TYPE_BUTTON
    }

    public enum MenuItemState
    {
        STATE_TRANSITION_IN,
        STATE_IDLE,
        STATE_TRANSITION_OUT,
        STATE_TRANSITIONING,
    }

    public enum AnimationStyle
    {
        ANIM_NORMAL = 0,
        ANIM_REVERSE = 1,
    }

    /// <summary>
    /// Each member is a separate bit, so values combine with |. For example, LEFT | TOP is 4 + 16 =
    /// 20, and a single flag is tested with &amp; or HasFlag.
    /// </summary>
    [Flags]
    public enum Alignment
    {
        HCENTER          = 1 << 0,
        VCENTER          = 1 << 1,
        
        LEFT     = 1 << 2,
        RIGHT    = 1 << 3,
        TOP      = 1 << 4,
        BOTTOM   = 1 << 5,

        BASELINE = 1 << 6,
    }
}
