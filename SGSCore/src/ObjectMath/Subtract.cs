/*
 * Evaluates a minus b against the same owner, computing a before b. ToString wraps both sides in
 * parentheses, so nested subtractions print fully bracketed.
 */
namespace SGSCore.ObjectMath
{
  public class Subtract : AbstractOperator
  {
    private readonly AbstractOperator a;
    private readonly AbstractOperator b;

    public Subtract(AbstractOperator a, AbstractOperator b)
    {
      this.a = a;
      this.b = b;
    }

    public override decimal Recalculate(Entity owner)
    {
      return a.Recalculate(owner) - b.Recalculate(owner);
    }
    public override string ToString()
    {
      return $"({a.ToString().TitleCase()}-{b.ToString().TitleCase()})";
    }
  }
}
