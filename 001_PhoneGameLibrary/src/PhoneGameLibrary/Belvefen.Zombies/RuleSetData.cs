/*
 * Named rule set whose string-valued parameters are looked up by key, either as raw text or parsed
 * as an integer.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;

namespace Belvefen.Zombies {
	public class RuleSetData {
		public string Key;
		public string Name;
		public string Description;

		public Dictionary<string, RuleSetParameter> Parameters; 

		public string GetParameter(string key) {
			if (Parameters.ContainsKey(key))
				return Parameters[key].Value;

			// A missing key gives null here.
			return null;
		}

		public int GetParameterAsInt(string key) {
			if (Parameters.ContainsKey(key))
				return Int32.Parse(Parameters[key].Value);

			return 0;
		}

	}

	public class RuleSetParameter
	{
		public string Name { get; set; }
		public string Description { get; set;}
		public string Value { get; set; }
	}
}
