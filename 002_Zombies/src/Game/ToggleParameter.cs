/*
 * Presents RuleSetParameter's integer as a checkbox, 1 for checked and 0 for unchecked, so Max
 * must allow 1 or the clamp turns checked into 0.
 */
namespace Belvefen.Zombies.Game
{
    class ToggleParameter : RuleSetParameter
    {
        public bool Checked
        {
            get
            {
                return Value == 1;
            }
            set
            {
                if(value)
                {
                    Value = 1;
                }
                else
                {
                    Value = 0;
                }
            }
        }
    }
}
