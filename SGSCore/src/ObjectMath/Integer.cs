/*
 * Holds a fixed int that Recalculate returns as a decimal for any owner; a plain int converts to
 * it implicitly.
 */
namespace SGSCore.ObjectMath
{
  public class Integer : AbstractOperator
  {
    private readonly int a;

    public Integer(int a)
    {
      this.a = a;
    }
    public static implicit operator Integer(int a) => new Integer(a);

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
