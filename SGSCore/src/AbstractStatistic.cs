/*
 * Base for every statistic: it keeps the owner, group, name and prototype flag, plus the value, xp
 * and used-flag fields that subclasses read and write directly. Each change notice goes through
 * OnPropertyChanged, which raises PropertyChanged and then asks the owning entity, if there is
 * one, to check whether to recalculate.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SGSCore
{
	public abstract class AbstractStatistic : INameable, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		public readonly StatGroup statGroup = default;
		[JsonIgnore]
		public Entity owner = default;
		public abstract Object DeepCopy(Entity newOwner);
		public abstract string ToString(StringVerbosity verbosity, Entity root = null );
		/// <summary>
		/// -1 means not set; the settable subclasses treat a negative value as unused.
		/// </summary>
		protected int value = -1;
		protected int xp = 0;
		protected bool isUsed = false;
		public readonly bool isPrototype = false;

		protected AbstractStatistic( Entity owner, StatGroup statGroup, string name, bool isPrototype )
		{
			this.owner = owner;
			this.statGroup = statGroup;
			Name = name;
			this.isPrototype = isPrototype;
		}

		public override string ToString()
		{
			return ToString(StringVerbosity.Verbose);
		}

		public virtual int Xp { get => xp; }
		public virtual int Value { get =>value; set{} }

		public virtual bool IsUsed { get => isUsed; set => isUsed = value; }

		protected string GetStatNameHeading()
		{
			return Utilities.TitleCase(Name);
		}

		protected void OnPropertyChanged( [CallerMemberName]string name = null )
		{
			PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( name ) );
			owner?.CheckRecalc();
		}

		public string Name { get; }
	}
}
