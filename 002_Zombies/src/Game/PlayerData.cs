using Belvefen.Zombies.MenuSystem;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Belvefen.Zombies.Game
{
  /// <summary>
  /// The settings chosen for one player seat before a game. Clone copies them for a new game.
  /// </summary>
  class PlayerData
  {
    public Brain Brain { get; set; }
    public AiPersonality Personality { get; set; }
    public Color Color { get; set; }
    public string Name { get; set; }
    public Texture2D Icon { get; set; }
    public bool IsLocalPlayer { get; set; }
    public PlayerTokenColor PlayerTokenColor { get; set; }
    public bool IsSignedInGamer { get; set; }
    public bool TutorialTipsEnabled { get; set; }
    public bool CardTipsEnabled { get; set; }
    public PlayerData()
    {
      //Can't be null. We need to default this to true before the chosen character option screen is displayed or else the toggle will be off to start with even though tips will be on.
      this.CardTipsEnabled = true; 
      this.TutorialTipsEnabled = true;
    }
    public PlayerData(AiPersonality ai)
    {
      // The name is the localized text under the personality's Name key.
      this.Name = XnaGame.Text[ai.Name];
      this.Personality = ai;
      this.IsSignedInGamer = false;
      // A player built from a personality is always a computer player that is not signed in.
      this.Brain = Brain.Computer;
      //Can't be null. We need to default this to true before the chosen character option screen is displayed or else the toggle will be off to start with even though tips will be on.
      this.CardTipsEnabled = true;
      this.TutorialTipsEnabled = true;
    }
    public PlayerData Clone()
    {
      // A shallow copy: Personality and Icon refer to the same objects as the original.
      return new PlayerData() { Brain = this.Brain, Personality = this.Personality, Color = this.Color, Name = this.Name, Icon = this.Icon, IsLocalPlayer = this.IsLocalPlayer, PlayerTokenColor = this.PlayerTokenColor, IsSignedInGamer = this.IsSignedInGamer, TutorialTipsEnabled = this.TutorialTipsEnabled, CardTipsEnabled = this.CardTipsEnabled };
    }
  }
}
