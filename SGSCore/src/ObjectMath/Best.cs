/*
 * Yields the highest value of one named stat across the owner and each entry's Value in its
 * Equipment. The owner's own value is added first, so Max always has at least one element.
 */
using System.Collections.Generic;
using System.Linq;

namespace SGSCore.ObjectMath
{
  public class Best : AbstractOperator
  {
    private readonly string statName;
    private List<int> ints;
    
    public Best(string statName)
    {
      this.statName = statName;
    }
    public override decimal Recalculate(Entity owner)
    {
      ints = new List<int>();
      ints.Add(owner.GetStatInt(statName));
      if (owner.Equipment != null) {
        foreach (var x in owner.Equipment.Select(x => x.Value))
        {
          ints.Add(x.GetStatInt(statName));
        }
      }
      return ints.Max();
    }

    public override string ToString()
    {
      return $"Best({statName.TitleCase()})";
    }
  }
}
