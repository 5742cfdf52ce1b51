/*
 * Builds a sound event from its loaded data, copying each alternate into its own SoundEvent
 * recursively.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;

namespace Belvefen.Zombies {
	public class SoundEvent
	{
		public string Sound { get; protected set;}
		public float Seconds { get; protected set;}
		public int BaseProbability { get; protected  set;}
		/// <summary>
		/// The effective probability adds the adjustable bias, so a base of 10 with a bias of 25
		/// gives 35.
		/// </summary>
		public int Probability { get { return BaseProbability + Bias; } }
		public List<SoundEvent> Alternates { get; protected set;}
		public int Bias { get; set; }

		public const int UnplayedBias = 25;

		public SoundEvent(SoundEventData data)
		{
			this.Sound = data.Sound;
			this.Seconds = data.Seconds;
			this.BaseProbability = data.Probability;
			// Alternates stays null, not empty, when the data lists none.
			if (data.Alternates != null) {
				this.Alternates = new List<SoundEvent> ();
				foreach (SoundEventData alternate in data.Alternates) {
					this.Alternates.Add (new SoundEvent (alternate));
				}
			}
		}
	}
}
