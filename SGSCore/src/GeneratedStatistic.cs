/*
 * A statistic computed from a formula evaluated against the owning entity instead of being set.
 * Recalculate stores the formula's result, cast to int, while the stat is used and -1 when it is
 * not, and does nothing without an owner.
 */
using SGSCore.ObjectMath;
using System;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;

namespace SGSCore
{
	public class GeneratedStatistic : AbstractStatistic
	{
		protected readonly AbstractOperator formula;

		[JsonConstructor]
		public GeneratedStatistic(Entity owner, StatGroup statGroup, string name, AbstractOperator formula, bool isPrototype = true) : base(owner, statGroup, name, isPrototype)
		{
			this.formula = formula;
			if (formula != null)
			{
				// A new stat is not yet used, so this first run leaves value at -1.
				Recalculate();
			}
			else throw new ArgumentException("null formula");
		}
		public int Value { get => value; }

		public void Recalculate()
		{
			if (owner != null) {
				if (IsUsed)
				{
					value = (int)formula.Recalculate(owner);
				}
				else {
					value = -1;
				}
			}
		}

		public string FormulaText { get => formula?.ToString() ?? ""; }

		public override object DeepCopy(Entity newOwner)
		{
			if (newOwner == null)
			{
				throw new ArgumentNullException($"Cannot use DeepCopy to copy a stat too a null owning entity. stat: {Name} prev owner: {owner}");
			}

			var stat = new GeneratedStatistic(newOwner, statGroup, Name, formula, false);
			// The flag is copied after construction, so the copy's value stays -1 until
			// Recalculate runs on it.
			stat.isUsed = isUsed;
			return stat;
		}

		public override bool IsUsed { 
			get=>isUsed; 
			set {
				isUsed = value;
				OnPropertyChanged( nameof( IsUsed ) );
				OnPropertyChanged( nameof( Value ) );
			} 
		}

		public override string ToString(StringVerbosity verbosity, Entity root = null)
		{
			switch (verbosity)
			{
				case StringVerbosity.Definition:
					return $"- {GetStatNameHeading()}" +
					$"\n\t- Formula `{FormulaText}`" +
					$"\n\t- Type {GetType()}" +
					$"\n";
				case StringVerbosity.Verbose:
					return $"{GetStatNameHeading()}: {value} (`{FormulaText}`)";
				case StringVerbosity.HeadingAndValue:
					return $"{GetStatNameHeading()}: {value}";
			}
			return $"{value}";
		}
	}
}
