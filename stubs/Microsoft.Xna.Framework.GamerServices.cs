// Stand-in for Microsoft.Xna.Framework.GamerServices (Xbox LIVE sign-in, achievements, leaderboards, marketplace
// and trial), which MonoGame does not have. Only the members the game calls. The game stays a trial (unpaid),
// no gamer ever signs in, the marketplace and message boxes show nothing, leaderboards read no entries.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum MessageBoxIcon { Alert }

    public enum LeaderboardKey { BestScoreLifeTime }

    public enum LeaderboardOutcome { Win, Loss }

    public class GamerPrivilegeException : Exception { }

    public class GameUpdateRequiredException : Exception { }

    public static class Guide
    {
        // The licence check stays in force: the game is a trial. Set otherwise only by a test's own call.
        public static bool IsTrialMode { get; internal set; } = true;

        /// <summary>
        /// Always false here; in XNA it is true while the Guide or a message box is on screen.
        /// </summary>
        public static bool IsVisible { get { return false; } }

        // The store: buys nothing.
        public static void ShowMarketplace(PlayerIndex player) { }

        // Shows nothing: the box completes at once, dismissed with no button chosen.
        public static IAsyncResult BeginShowMessageBox(string title, string text, IEnumerable<string> buttons, int focusButton,
            MessageBoxIcon icon, AsyncCallback callback, object state)
        {
            return CompletedResult.Complete(null, callback, state);
        }

        public static int? EndShowMessageBox(IAsyncResult result)
        {
            return (int?)((CompletedResult)result).Value;
        }
    }

    public class GamerServicesComponent : GameComponent
    {
        /// <summary>
        /// Does nothing beyond a plain GameComponent; the XNA class starts gamer services and
        /// updates them each frame.
        /// </summary>
        public GamerServicesComponent(Game game) : base(game) { }
    }

    public abstract class Gamer
    {
        static readonly SignedInGamerCollection signedInGamers = new SignedInGamerCollection();

        public string Gamertag { get; protected set; }

        // No gamer is ever signed in.
        public static SignedInGamerCollection SignedInGamers { get { return signedInGamers; } }

        public GamerProfile GetProfile() { return new GamerProfile(); }
    }

    public class SignedInGamer : Gamer
    {
        SignedInGamer() { }

        // Never raised: nobody signs in.
        public static event EventHandler<SignedInEventArgs> SignedIn;

        public LeaderboardWriter LeaderboardWriter { get { return new LeaderboardWriter(); } }

        /// <summary>
        /// Completes with an empty collection, where XNA lists the title's achievements.
        /// </summary>
        public IAsyncResult BeginGetAchievements(AsyncCallback callback, object state)
        {
            return CompletedResult.Complete(new AchievementCollection(), callback, state);
        }

        public AchievementCollection EndGetAchievements(IAsyncResult result)
        {
            return (AchievementCollection)((CompletedResult)result).Value;
        }

        /// <summary>
        /// Records nothing, unlike XNA, which awards the achievement: BeginGetAchievements still
        /// returns an empty collection afterwards.
        /// </summary>
        public IAsyncResult BeginAwardAchievement(string achievementKey, AsyncCallback callback, object state)
        {
            return CompletedResult.Complete(null, callback, state);
        }

        public void EndAwardAchievement(IAsyncResult result) { }
    }

    public class SignedInGamerCollection : ReadOnlyCollection<SignedInGamer>
    {
        internal SignedInGamerCollection() : base(new List<SignedInGamer>()) { }

        public SignedInGamer this[PlayerIndex index] { get { return null; } }
    }

    public class SignedInEventArgs : EventArgs
    {
        public SignedInGamer Gamer { get; private set; }
    }

    public class GamerProfile
    {
        /// <summary>
        /// Always throws here, where XNA returns the gamer's picture as a stream.
        /// </summary>
        public Stream GetGamerPicture() { throw new GamerPrivilegeException(); }
    }

    public class Achievement
    {
        public string Key { get; internal set; }
        public string Name { get; internal set; }
        public string Description { get; internal set; }
        public string HowToEarn { get; internal set; }
        public DateTime EarnedDateTime { get; internal set; }
        public bool EarnedOnline { get; internal set; }
        public bool IsEarned { get; internal set; }
        public bool DisplayBeforeEarned { get; internal set; }
        public int GamerScore { get; internal set; }

        /// <summary>
        /// Always throws here, where XNA returns the achievement's picture as a stream.
        /// </summary>
        public Stream GetPicture() { throw new GamerPrivilegeException(); }
    }

    public class AchievementCollection : ReadOnlyCollection<Achievement>
    {
        internal AchievementCollection() : base(new List<Achievement>()) { }
    }

    public struct LeaderboardIdentity
    {
        public LeaderboardKey Key;
        public int GameMode;

        public static LeaderboardIdentity Create(LeaderboardKey key, int gameMode)
        {
            return new LeaderboardIdentity { Key = key, GameMode = gameMode };
        }
    }

    public class LeaderboardReader
    {
        readonly List<LeaderboardEntry> entries = new List<LeaderboardEntry>();

        public IEnumerable<LeaderboardEntry> Entries { get { return entries; } }

        // Completes at once with no entries. Like the real one it needs the gamer to read around.
        public static IAsyncResult BeginRead(LeaderboardIdentity leaderboardId, Gamer pivotGamer, int pageSize, AsyncCallback callback, object state)
        {
            if (pivotGamer == null)
                throw new ArgumentNullException("pivotGamer");
            return CompletedResult.Complete(new LeaderboardReader(), callback, state);
        }

        public static LeaderboardReader EndRead(IAsyncResult result)
        {
            return (LeaderboardReader)((CompletedResult)result).Value;
        }
    }

    public class LeaderboardWriter
    {
        internal LeaderboardWriter() { }

        /// <summary>
        /// Gives a new, unconnected entry on each call, so a rating or columns set on it reach no
        /// leaderboard, unlike XNA's writer.
        /// </summary>
        public LeaderboardEntry GetLeaderboard(LeaderboardIdentity leaderboardId) { return new LeaderboardEntry(); }
    }

    public class LeaderboardEntry
    {
        readonly PropertyDictionary columns = new PropertyDictionary();

        internal LeaderboardEntry() { }

        public long Rating { get; set; }
        public Gamer Gamer { get; internal set; }
        public PropertyDictionary Columns { get { return columns; } }
    }

    public class PropertyDictionary
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public int GetValueInt32(string key) { return (int)values[key]; }
        public DateTime GetValueDateTime(string key) { return (DateTime)values[key]; }

        public Stream GetValueStream(string key)
        {
            object value;
            if (!values.TryGetValue(key, out value))
                values[key] = value = new MemoryStream();
            return (Stream)value;
        }

        public void SetValue(string key, int value) { values[key] = value; }
        public void SetValue(string key, LeaderboardOutcome value) { values[key] = value; }
        public void SetValue(string key, DateTime value) { values[key] = value; }
    }

    // An operation that has already finished when Begin... returns; the callback runs on the caller's thread.
    class CompletedResult : IAsyncResult
    {
        internal object Value;

        public object AsyncState { get; private set; }
        public WaitHandle AsyncWaitHandle { get { return new ManualResetEvent(true); } }
        public bool CompletedSynchronously { get { return true; } }
        public bool IsCompleted { get { return true; } }

        internal static IAsyncResult Complete(object value, AsyncCallback callback, object state)
        {
            var result = new CompletedResult { Value = value, AsyncState = state };
            if (callback != null)
                callback(result);
            return result;
        }
    }
}
