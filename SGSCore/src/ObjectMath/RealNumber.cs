/*
 * Holds a fixed decimal that Recalculate returns for any owner; the parser builds it from decimal
 * literals.
 */
namespace SGSCore.ObjectMath
{
  public class RealNumber : AbstractOperator
  {
    private readonly decimal a;

    public RealNumber(decimal a)
    {
      this.a = a;
    }

    public static implicit operator RealNumber(decimal a) => new RealNumber(a);
    public override decimal Recalculate(Entity owner)
    {
      return a;
    }
    public override string ToString()
    {
      return a.ToString();
    }
  }
}
