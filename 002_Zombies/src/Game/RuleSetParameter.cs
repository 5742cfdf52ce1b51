/*
 * Base for an adjustable rule-set setting: an integer value that the default setter clamps into
 * Min..Max, and that subclasses may reinterpret.
 */
using System.Linq;
using Microsoft.Xna.Framework;

namespace Belvefen.Zombies.Game
{
    class RuleSetParameter
    {
        private int _value;

        public string Name { get; protected set; }
        public string Description { get; protected set; }
        public bool ReadOnly { get; protected set; }
        public virtual int Value
        {
            get
            {
                return _value;
            }
            set
            {
                // With Min 1 and Max 6, assigning 9 stores 6; changing Min or Max afterwards does
                // not re-clamp the stored value.
                _value = (int)MathHelper.Clamp((float)value, (float)this.Min, (float)this.Max);
            }
        }
        public virtual int Min { get; set; }
        public virtual int Max { get; set; }
    }
}
