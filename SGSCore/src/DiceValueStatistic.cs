/*
 * Keeps a single die size as the statistic's content: the integer Value is the die size cast to
 * int, and xp is looked up in GameRules.DiceXp. Changes funnel through the DieSize setter, which
 * updates the used flag, reprices xp and raises notices. Parse turns a die name, a pool-like text
 * or a plain number into a die size through that same setter.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Serialization;

namespace SGSCore
{
	/// <summary>
	/// Value is the die size as an integer; setting it only takes effect when the number is a key
	/// found in GameRules.DiceXp, otherwise it is ignored.
	/// </summary>
	public class DiceValueStatistic : SettableStatistic
	{
		[JsonIgnore]
		public override int Value { 
			get => (int)DieSize;
			set
			{
				if( GameRules.DiceXp.ContainsKey( (DieSize)value ) )
				{
					// The number is a die size, the same kind of number the getter returns.
					DieSize = (DieSize)value;
					OnPropertyChanged(nameof(Value));
					OnPropertyChanged(nameof(Xp));
				}
			}
		}

		protected DieSize dieSize = DieSize.none;

		public virtual DieSize DieSize
		{
			get
			{
				return dieSize;
			}
			set
			{
				dieSize = value;
				// SetIsUsed must run before xp is priced, because CalculateXpFromDie returns 0
				// while the stat is unused.
				SetIsUsed();
				xp = CalculateXpFromDie( dieSize );
				OnPropertyChanged(nameof(DieSize));
				OnPropertyChanged(nameof(Xp));
				OnPropertyChanged(nameof(Value));
			}

		}

		public DiceValueStatistic( Entity owner, StatGroup statGroup, string name, DieSize dieSize, bool isPrototype, [CallerMemberName] string caller = "" ) : base( owner, statGroup, name, isPrototype )
		{
			DieSize = dieSize;
		}

		public DiceValueStatistic( Entity owner, StatGroup statGroup, string name, string dieSize, bool isPrototype, [CallerMemberName] string caller = "" ) : base( owner, statGroup, name, isPrototype )
		{
			Parse( dieSize );
		}

		/// <summary>
		/// Leaves the die at none, so the stat starts unused with 0 xp.
		/// </summary>
		public DiceValueStatistic( Entity owner, StatGroup statGroup, string name, bool isPrototype, [CallerMemberName] string caller = "" ) : base( owner, statGroup, name, isPrototype )
		{

		}

		/// <summary>
		/// Price of DieSize.Next() minus the current price; both prices are 0 while the stat is
		/// unused, so the result is then 0.
		/// </summary>
		public override int XpToNextLevel()
		{
			var xpAtCurrent = CalculateXpFromDie( dieSize );
			var xpAtNext = CalculateXpFromDie( dieSize.Next() );
			return xpAtNext - xpAtCurrent;
		}
		private int CalculateXpFromDie( DieSize dieSize )
		{
			if(
				dieSize == DieSize.none
				|| IsUsed == false
			)
				return 0;
			if( GameRules.DiceXp.ContainsKey( dieSize ) )
			{
				return GameRules.DiceXp[dieSize];
			}
			else
				return 0;
		}

		public override object DeepCopy( Entity newOwner )
		{
			if( newOwner == null )
			{
				throw new ArgumentNullException( $"Cannot use DeepCopy to copy a stat too a null owning entity. stat: {Name} prev owner: {owner}" );
			}

			return new DiceValueStatistic( newOwner, statGroup, Name, dieSize, false, "DeepCopy" );
		}

		public override bool Parse( string text )
		{
			if( text.Contains( "d" ) )// text is "d8" or "8d8"
			{
				// Keeps only what follows the last 'd', so "3d8" and "d8" are both checked as the
				// enum name "d8".
				var diceName = "d" + text.Split( 'd' ).Last();
				var isValid = Enum.GetNames( typeof( DieSize ) ).Contains( diceName );
				if( isValid )
				{
					DieSize = (DieSize)Enum.Parse(typeof(DieSize),diceName);
					return true;
				}
				else
				{
					return false;
				}
			}
			else // text is "6" or "44"
			{
				// Text without a d goes to Enum.TryParse, which takes a member name or a number.
				if( Enum.TryParse<DieSize>( text, out var result ) )
				{
					DieSize = result;
					return true;
				}
				else return false;
			}
		}
		public override string ToString( StringVerbosity verbosity, Entity root = null )
		{
			switch( verbosity )
			{
				case StringVerbosity.Definition:
					return $"- {GetStatNameHeading()}" +
					$"\n\t- Type {GetType()}" +
					$"\n";
				case StringVerbosity.HeadingAndValue:
				case StringVerbosity.Verbose:
					// Writes 1 before the die's enum name, so a single die reads like a pool.
					return $"{GetStatNameHeading()}: 1{dieSize}";
			}
			return $"{value}";
		}
	}
}
