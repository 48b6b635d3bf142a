/*
 * Reads one named stat from the owner on every Recalculate. The name is lowercased when built, and
 * ToString shows it title-cased.
 */
namespace SGSCore.ObjectMath
{
  public class StatRef : AbstractOperator
  {
    private readonly string statName;
    public StatRef(string statName)
    {
      this.statName = statName.ToLower();
    }

    public static implicit operator StatRef(string a) => new StatRef(a.ToLower());
    public override decimal Recalculate(Entity owner)
    {
      return owner.GetStatInt(statName);
    }
    public override string ToString()
    {
      return statName.TitleCase();
    }
  }
}
