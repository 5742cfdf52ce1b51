/*
 * Holds achievement data in a form the game can display. It is either copied from a gamer-services
 * Achievement, with the picture decoded into a texture, or built by a test constructor from a key
 * and a texture. The constants name the achievement keys the game refers to. Setters are
 * protected, so values stay as the constructors leave them unless a subclass changes them.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

namespace Belvefen.Zombies
{
    public class ZombiesAchievement
    {
        /// <summary>
        /// Key strings that are compared against Key to identify individual achievements.
        /// </summary>
        public const string DontBeAHero = "dont_be_a_hero";
        public const string ZombieHunter = "zombie_hunter";
        public const string Overkill = "overkill";
        public const string SurvivalistOfTheDead = "survivalist_of_the_dead";
        public const string NightOfTheHoarder = "night_of_the_hoarder";
        public const string ZombieSlayer = "zombie_slayer";
        public const string HailToTheKingBaby = "hail_to_the_king_baby";
        public const string OmegaMan = "omega_man";
        public const string Unstoppable = "unstoppable";
        public const string WasItWorthIt = "was_it_worth_it";
        public const string ZombieInterrupted = "zombie_interrupted";
        public const string MasterOfArms = "master_of_arms";

        public string Description { get; protected set; }
        public bool DisplayBeforeEarned { get; protected set; }
        public DateTime EarnedDateTime { get; protected set; }
        public bool EarnedOnline { get; protected set; }
        public int GamerScore { get; protected set; }
        public string HowToEarn { get; protected set; }
        public bool IsEarned { get; protected set; }
        public string Key { get; protected set; }
        public string Name { get; protected set; }
        public Texture2D Picture { get; protected set; }

        /// <summary>
        /// Test constructor. Name repeats the key, both text fields get a placeholder, and the
        /// achievement counts as not earned with DateTime.MinValue as its time. GamerScore and
        /// DisplayBeforeEarned keep their defaults of 0 and false.
        /// </summary>
        public ZombiesAchievement(string key, Texture2D picture)
        {
            //Debug constructor
            Description = "For Testing Only!";
            HowToEarn = Description;
            Key = key;
            Name = key;
            Picture = picture;
            IsEarned = false;
            EarnedDateTime = DateTime.MinValue;
            EarnedOnline = false;
        }

        public ZombiesAchievement(Achievement a, GraphicsDevice device)
        {
            Description = a.Description;
            Name = a.Name;
            Key = a.Key;
            EarnedDateTime = a.EarnedDateTime;
            EarnedOnline = a.EarnedOnline;
            HowToEarn = a.HowToEarn;
            GamerScore = a.GamerScore;
            IsEarned = a.IsEarned;
            DisplayBeforeEarned = a.DisplayBeforeEarned;

            // The picture stream is disposed once it has been decoded; the resulting texture is
            // created on the given device.
            using (var picStream = a.GetPicture())
            {
                Picture = Texture2D.FromStream(device, picStream);
            }
        }

    }

}
