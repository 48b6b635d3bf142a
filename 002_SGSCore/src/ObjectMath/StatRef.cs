namespace SGSCore.ObjectMath
{
  public class StatRef : AbstractOperator
  {
    private readonly string a;
    public StatRef(string a)
    {
      // Stored lowercased so lookups match regardless of how the formula capitalised the stat
      // name.
      this.a = a.ToLower();
    }

    public static implicit operator StatRef(string a) => new StatRef(a.ToLower());
    public override decimal Recalculate(Entity owner)
    {
      return owner.GetStatInt(a);
    }
    public override string ToString()
    {
      return a.TitleCase();
    }
  }
}
