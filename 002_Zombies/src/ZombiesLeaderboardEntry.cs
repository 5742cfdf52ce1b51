/*
 * Holds one leaderboard row: a rating and score plus kill, death and round counts packed into a
 * fixed-size byte blob, along with outcome, timestamp and gamer display data. GetBlob and ReadBlob
 * must agree on field order and widths.
 */
namespace Belvefen.Zombies {
    using System;
    using Microsoft.Xna.Framework.GamerServices;
    using System.IO;
    using Microsoft.Xna.Framework.Graphics;

    /// <summary>
    /// This is a simple way for separating the data used by our different storage methods
    /// </summary>
    public class ZombiesLeaderboardEntry {
        public const int BLOB_SIZE = 256;

        public long Rating;
        public int Score;

        public int Kills;
        public int Deaths;
        public int Rounds;

        public LeaderboardOutcome Outcome;
        public DateTime TimeStamp;

        public string Gamertag;
        public Texture2D GamerIcon;

        public ZombiesLeaderboardEntry(long rating) {
            this.Rating = rating;
        }

        /// <summary>
        /// Reads two 32-bit ints then a 16-bit value, in the same order GetBlob writes them; only
        /// the first 10 bytes are consumed. A blob shorter than that makes BinaryReader throw.
        /// </summary>
        public void ReadBlob(byte[] blob) {
            using(var blobStream = new MemoryStream(blob)) {
                var blobReader = new BinaryReader(blobStream);
                this.Kills = blobReader.ReadInt32();
                this.Deaths = blobReader.ReadInt32();
                this.Rounds = blobReader.ReadInt16();
            }
        }

        public byte[] GetBlob() {
            // The blob is always BLOB_SIZE bytes; only the first 10 are written and the rest stay
            // zero.
            var blob = new byte[BLOB_SIZE];
            using(var blobStream = new MemoryStream(blob)) {
                var blobWriter = new BinaryWriter(blobStream);
                blobWriter.Write(this.Kills);
                blobWriter.Write(this.Deaths);
                // Rounds is narrowed to 16 bits, so values outside the short range do not survive
                // a round trip through ReadBlob.
                blobWriter.Write((short)Rounds);
            }
            return blob;
        }
    }

}
