/*
 * A rule-set parameter whose value must be one of a list of integers. The value is stored as an
 * index into that list, and is not clamped between Min and Max.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belvefen.Zombies.Game
{
    class ListParameter : RuleSetParameter
    {
        public List<int> PossibleValues { get; set; }
        public int SelectedIndex { get; set; }

        public override int Value
        {
            get
            {
                return PossibleValues[SelectedIndex];
            }
            set
            {
                // Searches from index 0 for the first entry equal to the new value and keeps that
                // index: with values {2, 4, 6}, assigning 4 stops at index 1, and duplicates
                // resolve to the earliest one.
                int previousIndex = SelectedIndex;
                SelectedIndex = 0;
                while(SelectedIndex < PossibleValues.Count)
                {
                    if (Value == value)
                    {
                        return;
                    }
                    ++SelectedIndex;
                }
                SelectedIndex = previousIndex;  // not a possible value: the selection stays
            }
        }
    }
}
