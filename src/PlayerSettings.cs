/*
 * Holds one player's preferences as plain public fields with no logic: name, colour, control
 * style, auto-switch type, sensitivity, HUD and force-feedback flags, and preferred bot skill.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

namespace Sollevia
{
    public class PlayerSettings
    {
        public string Name;
        public Color Color;
        public ControlStyle ControlStyle;
        public AutoSwitchType AutoSwitchType;
        public float Sensitivity;
        public bool MinimalHud;
        public bool ForceFeedback;
        public BotSkill PreferredDifficulty;
    }
}
