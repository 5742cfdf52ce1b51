namespace SkinnedModel
{
    /// <summary>
    /// How a clip plays. AnimationPlayer knows Single (play once, then complete) and Repeat (loop);
    /// the other names the game uses stand for one of these two.
    /// </summary>
    public enum AnimationStyle
    {
        Single = 0,
        Repeat = 1,

        Normal = Single,
        Once = Single,
        Instant = Single,
        Stop = Single,
        Queue = Single,

        Loop = Repeat,
        Looped = Repeat,
        Continuous = Repeat,
    }
}
