/*
 * A skill: a square-valued statistic linked by name to one of the owner's primary stats. Setting
 * Value refreshes the used flag, then rebuilds the Roll pool from the skill value plus the linked
 * stat's value, then reprices xp. Total adds further values looked up on a root entity when the
 * skill is rendered.
 */
using System;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;

namespace SGSCore
{
	public class SkillStatistic : SquareValueStatistic
	{
		public string statName;

		public override int Value
		{
			get => value;
			set
			{
				this.value = value;
				SetIsUsed();
				// SetIsUsed runs first because both CalculateRoll and the xp step read the used
				// flag, giving an empty pool and 0 xp while it is off.
				CalculateRoll();
				xp = CalculateXpFromValue(value);
			}
		}

		[JsonIgnore]
		public AbstractStatistic StatReference
		{
			get
			{
				if (owner != null)
				{
					// Lowercased, like the primary stat keys and OwnerHasPrimaryStat.
					if (owner.PrimaryStats.ContainsKey(statName.ToLower()))
					{
						return owner.PrimaryStats[statName.ToLower()];
					}
				}
				return null;
			}
		}

		public SkillCategory Category { get; }

		public DicePool Roll { get => roll; }

		[JsonIgnore]
		private DicePool roll = new DicePool();

		[JsonConstructor]
		public SkillStatistic(Entity owner, StatGroup statGroup, string name, string statName, SkillCategory category, int value = -1, bool isPrototype = true) : base(owner, statGroup, name, value, isPrototype)
		{
			this.statName = statName;
			Category = category;

			CalculateXpFromValue(value);

		}

		public void Recalculate()
		{
			if( owner == null )
				throw new Exception( $"Don't Recalculate without an owner. skill: {Name}" );
            CalculateRoll();
        }

		private void CalculateRoll()
		{
			if (isUsed == true)
			{
				var v = 0;
				// The linked stat counts only when the owner has it under the lowercased name and
				// it is used; otherwise the roll comes from the skill value alone.
				if (OwnerHasPrimaryStat(statName, out v))
				{
					roll = new DicePool(Value) + new DicePool(v);
				}
				else
				{
					roll = new DicePool(Value);
				}
			}
			else
			{
				roll = new DicePool( );
			}
		}

		private bool OwnerHasPrimaryStat(string targetStat, out int v)
		{
			targetStat = targetStat.ToLower();
			v = 0;
			if( owner == null )
				return false;
			if( owner.PrimaryStats == null )
				return false;
			if( !owner.PrimaryStats.ContainsKey( targetStat ) )
				return false;
			if( owner.PrimaryStats[targetStat].IsUsed == false )
				return false;
			v = owner.PrimaryStats[targetStat].Value;
			return true;
		}
		public override object DeepCopy(Entity newOwner)
		{
			if (newOwner == null)
			{
				throw new ArgumentNullException($"Cannot use DeepCopy to copy a stat too a null owning entity. stat: {Name} prev owner: {owner}");
			}

			return new SkillStatistic(newOwner, statGroup, Name, statName, Category, value, false);
		}

		public override string ToString(StringVerbosity verbosity, Entity root = null)
		{
			switch (verbosity)
			{
				case StringVerbosity.Definition:
					return $"\n- {GetStatNameHeading()}: {Utilities.TitleCase( statName )}";
				case StringVerbosity.Verbose:
					// The roll is shown only when its total bonus differs from the skill value.
					if( value == roll.TotalBonus )
					return $"{GetStatNameHeading()}: +{value}";
					else return $"{GetStatNameHeading()}: +{value} ({roll})";
				case StringVerbosity.HeadingAndValue:
					return $"{GetStatNameHeading()}: {Total(root)}";
			}
			return $"{roll}";
		}

		/// <summary>
		/// Adds to the roll the root entity's values for the linked stat name and for this skill's
		/// own name; with no root the result is the roll alone.
		/// </summary>
		public DicePool Total(Entity root)
		{
			var pool = roll;
			if( root != null )
			{
				pool += new DicePool( root.GetStatInt( statName ) );
				pool += new DicePool( root.GetStatInt( Name ) );
			}
			return pool;
		}
	}
}
