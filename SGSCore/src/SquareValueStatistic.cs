using Newtonsoft.Json;
using System;
using System.Runtime.CompilerServices;

namespace SGSCore
{
	/// <summary>
	/// A stat whose xp cost comes from GameRules.Xp of its value; -1 or unused costs nothing.
	/// </summary>
	public class SquareValueStatistic : SettableStatistic
	{
		public override int Value { 
			get
			{
				return value;
			}
			set
			{
				this.value = value;
				SetIsUsed();
				// SetIsUsed runs first because the cost is zero while the stat is unused.
				xp = CalculateXpFromValue( this.value );
			} 
		}
		public override int Xp
		{
			get
			{
				return xp;
			}
		}

		[JsonConstructor]
		public SquareValueStatistic(Entity owner, StatGroup statGroup, string name, int value = -1, bool isPrototype = true) : base(owner, statGroup, name, value, isPrototype)
		{
			// A positive value marks the stat used, so a copy keeps its flag and its xp.
			isUsed = value > 0;
			xp = CalculateXpFromValue(value);
		}
		public override int XpToNextLevel()
		{
			var xpAtCurrent = CalculateXpFromValue( value );
			// Xp for one step up, the cost at value plus one minus the cost now; the step is
			// priced as used even while the stat is not, so an unused stat at 0 gives the full
			// cost of the first point.
			var xpAtNext = GameRules.Xp( value + 1 );
			return xpAtNext - xpAtCurrent;
		}
		protected virtual int CalculateXpFromValue(int val)
		{
			if (val == -1 || IsUsed == false)
				return 0;

			return GameRules.Xp(val);
		}

		public override object DeepCopy(Entity newOwner)
		{
			if (newOwner == null)
			{
				throw new ArgumentNullException($"Cannot use DeepCopy to copy a stat too a null owning entity. stat: {Name} prev owner: {owner}");
			}

			return new SquareValueStatistic(newOwner, statGroup, Name, value, false);
		}

		public override string ToString(StringVerbosity verbosity, Entity root = null)
		{
			switch (verbosity)
			{
				case StringVerbosity.Definition:
					return $"- {GetStatNameHeading()}" +
					$"\n\t- Type {GetType()}" +
					$"\n";
				case StringVerbosity.HeadingAndValue:
				case StringVerbosity.Verbose:
					return $"{GetStatNameHeading()}: {value}";
			}
			return $"{value}";
		}
	}
}
