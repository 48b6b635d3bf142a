/*
 * Holds a square value stat with a fixed offset set once at construction; xp still comes from
 * GameRules.Xp of the value alone, and the offset shows only in text output.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.CompilerServices;

namespace SGSCore
{
	/// <summary>
	/// A square value stat that also carries a fixed offset; the offset is shown but does not enter
	/// the xp cost.
	/// </summary>
	public class OffsetStatistic : SquareValueStatistic
	{
		protected readonly int offset = 0;

		[JsonConstructor]
		public OffsetStatistic(Entity owner, StatGroup statGroup, string name, int value = -1, int offset = 0, bool isPrototype = true) : base(owner, statGroup, name, value, isPrototype)
		{
			this.offset = offset;
			CalculateXpFromValue(value);
		}
		protected override int CalculateXpFromValue(int val)
		{
			// A value of -1 or an unused stat costs zero xp.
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

			// The copy is not a prototype, and the base constructor rederives the used flag from
			// value above zero, so a stat at 0 copies as unused.
			return new OffsetStatistic(newOwner, statGroup, Name, value, offset, false);
		}

		public override string ToString(StringVerbosity verbosity, Entity root = null)
		{
			switch (verbosity)
			{
				case StringVerbosity.Definition:
					return $"- {GetStatNameHeading()}" +
					$"\n\t- Offset {(offset < 0 ? " -" : "")} {offset}" +
					$"\n\t- Type {GetType()}" +
					$"\n";
				case StringVerbosity.Verbose:
					return $"{GetStatNameHeading()}: {value} {(offset < 0 ? " -" : "")} {offset}";
				// Heading-and-value output leaves the offset out.
				case StringVerbosity.HeadingAndValue:
					return $"{GetStatNameHeading()}: {value}";
			}
			return $"{value}";
		}
	}
}
