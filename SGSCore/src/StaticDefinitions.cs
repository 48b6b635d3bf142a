/*
 * Shared definitions: a name contract, kinds of entity, die sizes valued as the number in each
 * name with none as -1, skill categories, stat groups and levels of string verbosity.
 */
namespace SGSCore
{
  public interface INameable
  {
    string Name { get; }
  }

  public enum EntityType
  {
    None,
    Object,
    Character,
    Regular
  }

  public enum DieSize
  {
    none = -1,
    d0 = 0,
    d4 = 4,
    d6 = 6,
    d8 = 8,
    d10 = 10,
    d12 = 12,
    d20 = 20,
    d100 = 100
  }
  public enum SkillCategory
  {
    None,
    Academic,
    Combat,
    Espionage,
    Social,
    Special,
  }
  public enum StatGroup
  {
    None,
    Aspects,
    Flaws,
    PrimaryStats,
    TacticalStats,
    Pools,
    Thresholds,
    Skills,
    Equipment
  }
  public enum StringVerbosity {
      ValueOnly, HeadingAndValue, Verbose, Definition
  }
}
