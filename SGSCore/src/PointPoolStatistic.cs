/*
 * A formula-driven statistic that also carries a list of threshold labels. It reuses
 * GeneratedStatistic's calculation and adds the thresholds to its copy and its Definition text;
 * the Verbose text follows the number with Utilities.Repeat of "[]" for the current value.
 */
using SGSCore.ObjectMath;
using Newtonsoft.Json;
using System;
using System.Runtime.CompilerServices;

namespace SGSCore
{
	public class PointPoolStatistic : GeneratedStatistic
	{
		string[] thresholds;

		[JsonConstructor]
		public PointPoolStatistic(Entity owner, StatGroup statGroup, string name, AbstractOperator formula, string[] thresholds, bool isPrototype = true) : base(owner, statGroup, name, formula, isPrototype)
		{
			// Set through the field, so construction raises no Thresholds notice.
			this.thresholds = thresholds;
		}

		public string[] Thresholds { get => thresholds; set
			{
				thresholds = value;
				OnPropertyChanged( nameof( Thresholds ) );
			} }

		public override object DeepCopy( Entity newOwner )
		{
			if( newOwner == null )
			{
				throw new ArgumentNullException( $"Cannot use DeepCopy to copy a stat too a null owning entity. stat: {Name} prev owner: {owner}" );
			}

			var stat = new PointPoolStatistic( newOwner, statGroup, Name, formula, thresholds, false );
			// As in the base copy, the used flag is set after construction, so value is -1 until
			// recalculated.
			stat.isUsed = isUsed;
			return stat;
		}

		public override string ToString(StringVerbosity verbosity, Entity root = null)
		{
			switch (verbosity)
			{
				case StringVerbosity.Definition:
					return $"- {GetStatNameHeading()}" +
					$"\n\t- Formula `{FormulaText}`" +
					$"\n\t- Thresholds {(Thresholds != null ? String.Join(", ", Thresholds) : "")}" +
					$"\n\t- Type {GetType()}" +
					$"\n";
				case StringVerbosity.Verbose:
					return $"{GetStatNameHeading()}: {value} {Utilities.Repeat("[]",Value)}";
				case StringVerbosity.HeadingAndValue:
					return $"{GetStatNameHeading()}: {value}";
			}
			return $"{value}";
		}
	}
}
