/*
 * Base for statistics set directly or by Parse, tying the used flag to the value's sign through
 * SetIsUsed. Subclasses supply XpToNextLevel and reprice xp in their own setters; here xp is only
 * read, or cleared when a positive stat is turned off.
 */
using System;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace SGSCore
{
	public abstract class SettableStatistic : AbstractStatistic
	{
		public override int Value
		{
			get => value;
			set
			{
				this.value = value;
				SetIsUsed();
			}
		}


		public override int Xp {
			get => xp;
		}

		public abstract int XpToNextLevel();
		public virtual bool Parse(string text)
		{
			if (int.TryParse(text, out int val))
			{
				Value = val;

				if (Value > 0)
				{
					isUsed = true;
				}
				OnPropertyChanged(nameof(Parse));
				return true;
			}
			else Console.WriteLine("The value " + text + " could not be coerced into an integer value.");
			return false;
		}

		[JsonConstructor]
		protected SettableStatistic(Entity owner, StatGroup statGroup, string name, int value, bool isPrototype) : base(owner, statGroup, name, isPrototype)
		{
			this.value = value;
		}

		protected SettableStatistic( Entity owner, StatGroup statGroup, string name, bool isPrototype ) : base( owner, statGroup, name, isPrototype )
		{
		}

		/// <summary>
		/// Positive turns the flag on, negative turns it off, zero leaves it alone; e.g.
		/// Parse("-3") stores -3 and turns the flag off, but IsUsed resets only positive values, so
		/// -3 stays.
		/// </summary>
		protected virtual void SetIsUsed()
		{
			if (Value > 0 && IsUsed == false)
			{
				IsUsed = true;
			}
			else if (Value < 0)
			{
				IsUsed = false;
			}
		}

		public override bool IsUsed { 
			get=>isUsed; 
			set
			{
				// Turning a positive stat off resets its value to -1 and its xp to 0, so a later
				// re-enable does not restore the old number.
				if (this.value > 0 && value == false)
				{
					this.value = -1;
					xp = 0;
					OnPropertyChanged( nameof( Value ) );
				}
				isUsed = value;
				OnPropertyChanged( nameof( IsUsed ) );
				OnPropertyChanged( nameof( Xp ) );
			} 
		}
	}
}
