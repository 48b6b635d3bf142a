/*
 * Keeps a dice pool as the statistic's content: the integer Value reads the pool's total bonus,
 * and xp is the pool's price from GameRules.Xp. The constructors and Parse all assign through the
 * DicePool setter, which refreshes the used flag and then has Update recompute xp and raise
 * notices for xp, value and pool.
 */
using System;
using System.Runtime.CompilerServices;

namespace SGSCore
{
	public class DicePoolStatistic : SettableStatistic
	{
		DicePool dicePool = new DicePool(0);

		public override int Value { 
			get => dicePool.TotalBonus;
			set{
				throw new System.NotImplementedException( "Todo: replace AbstractStatistic.Value with a DicePool" );
			}
		}
		
		
		public DicePool DicePool {
			get=> dicePool;
			set
			{
				dicePool = value;
				SetIsUsed();
				Update();
			}
		}

		public DicePoolStatistic( Entity owner, StatGroup statGroup, string name, DicePool dicePool, bool isPrototype, [CallerMemberName] string caller = "" ) : base( owner, statGroup, name, isPrototype )
		{
			DicePool = dicePool;
		}

		public DicePoolStatistic( Entity owner, StatGroup statGroup, string name, int numberOfDice, DieSize dieSize, int bonus, bool isPrototype, [CallerMemberName] string caller = "" ) : base( owner, statGroup, name, isPrototype )
		{
			DicePool = new DicePool( bonus, numberOfDice, dieSize );
		}

		public DicePoolStatistic( Entity owner, StatGroup statGroup, string name, string pool = "", bool isPrototype = true, [CallerMemberName] string caller = "" ) : base( owner, statGroup, name, isPrototype )
		{
			Parse( pool );
		}

		/// <summary>
		/// Cost of one more step: the price of the pool after IncrementDice(true) minus the price
		/// of the current pool.
		/// </summary>
		public override int XpToNextLevel()
		{
			var xpAtCurrent = CalculateXpFromPool( dicePool );
			var xpAtNext = CalculateXpFromPool( dicePool.IncrementDice( true ) );
			return xpAtNext - xpAtCurrent;
		}
		private int CalculateXpFromPool( DicePool pool )
		{
			return GameRules.Xp( pool );
		}

		/// <summary>
		/// A blank pool goes through the IsUsed property so the reset and its notices run;
		/// otherwise only the field is set, because the DicePool setter calls Update right after
		/// this.
		/// </summary>
		protected override void SetIsUsed()
		{
			if( dicePool.IsBlank() )
			{
				IsUsed = false;
				return;
			}
			isUsed = true;
		}

		public override object DeepCopy( Entity newOwner )
		{
			if( newOwner == null )
			{
				throw new ArgumentNullException( $"Cannot use DeepCopy to copy a stat too a null owning entity. stat: {Name} prev owner: {owner}" );
			}

			return new DicePoolStatistic( newOwner, statGroup, Name, dicePool, false, "DeepCopy" );
		}

		/// <summary>
		/// When the text does not parse, the pool and flags stay as they were and false is
		/// returned, so the string constructor then keeps its empty starting pool.
		/// </summary>
		public override bool Parse( string text )
		{
			if( SGSCore.DicePool.TryParse( text, out var dp ) )
			{
				DicePool = dp;
				return true;
			}
			return false;
		}


		public override bool IsUsed 
		{
			get=>isUsed;
			set
			{
				// Switching off swaps in an empty pool and sets value to -1, so switching back on
				// does not restore the old dice; Update then reprices xp from that empty pool.
				if( value == false )
				{
					this.value = -1;
					dicePool = new DicePool(0);
					OnPropertyChanged(nameof(Value));
				}
				isUsed = value;
				Update();
			}
		}

		private void Update()
		{
			xp = CalculateXpFromPool( dicePool );
			OnPropertyChanged( nameof( Update ) );
			OnPropertyChanged( nameof( Xp ) );
			OnPropertyChanged( nameof( Value ) );
			OnPropertyChanged(nameof(DicePool));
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
					return $"{GetStatNameHeading()}: {dicePool}";
			}
			return $"{value}";
		}
	}
}
