/*
 * Holds a game's statistic definitions in five groups, plus named decimal limitation values, a
 * list of default-enabled generated stat names and static XP and EV conversions. Stats come in
 * through the list constructor, through SetupStat one at a time, or from CoreRules, which builds
 * the default set. AllStats, AllStatNames and GetStat flatten the groups in the order primary,
 * tactical, thresholds, pools, skills and match names in lowercase. Threshold and pool formulas
 * refer to other stats by lowercase name. ToString renders the whole setup as a heading-based text
 * document.
 */
using System.Collections.Generic;
using System.Linq;
using SGSCore.ObjectMath;
using System;
using System.Text;

namespace SGSCore
{
	public class GameRules
	{
		/// <summary>
		/// Only the Storage constructor sets this; the other two constructors leave it null.
		/// </summary>
		public Storage storage;
		public List<AbstractStatistic> primaryStats = new List<AbstractStatistic>();
		public List<AbstractStatistic> skills = new List<AbstractStatistic>();
		public List<AbstractStatistic> tacticalStats = new List<AbstractStatistic>();
		public List<AbstractStatistic> thresholds = new List<AbstractStatistic>();
		public List<AbstractStatistic> pools = new List<AbstractStatistic>();
		public List<string> defaultEnabledGeneratedStats = new List<string>();
		/// <summary>
		/// Maps a limitation name to a decimal value; CoreRules fills it with values such as 0.25
		/// for "once per day".
		/// </summary>
		public Dictionary<string, decimal> limitations = new Dictionary<string, decimal>();
		public static readonly int aspectValue = 10;
		/// <summary>
		/// Derived from aspectValue, so it is always its negative: -10 with the current value.
		/// </summary>
		public static readonly int flawValue = aspectValue * -1;
		public static readonly int primaryStatMultiplier = 2;
		/// <summary>
		/// Each nonzero entry equals the square of half the face count in the die's name, e.g. d6
		/// gives 3² = 9 and d100 gives 50² = 2500; none and d0 cost nothing.
		/// </summary>
		public static readonly Dictionary<DieSize, int> DiceXp = new Dictionary<DieSize, int>
		{
			{ DieSize.none, 0 },
			{ DieSize.d0, 0 },
			{ DieSize.d4, 4 },
			{ DieSize.d6, 9 },
			{ DieSize.d8, 16 },
			{ DieSize.d10, 25 },
			{ DieSize.d12, 36 },
			{ DieSize.d20, 100 },
			{ DieSize.d100, 2500 },
		};

		/// <summary>
		/// Leaves storage null and every group empty; stats must then be added through SetupStat.
		/// </summary>
		public GameRules()
		{
			Console.WriteLine("Remember to set the storage of the game rules!");
		}

		public GameRules(Storage storage)
		{
			this.storage = storage;
		}

		/// <summary>
		/// Stores the given lists and dictionary as they are, so later changes by the caller show
		/// up here; storage stays null and defaultEnabledGeneratedStats stays empty.
		/// </summary>
		public GameRules(List<AbstractStatistic> primaryList, List<AbstractStatistic> skillList, List<AbstractStatistic> tacticalList,
						 List<AbstractStatistic> thresholdList, List<AbstractStatistic> poolList,
						 Dictionary<string, decimal> limitations)
		{
			primaryStats = primaryList;
			skills = skillList;
			tacticalStats = tacticalList;
			thresholds = thresholdList;
			pools = poolList;
			this.limitations = limitations;
		}

		/// <summary>
		/// Builds a new array on every read, so callers that loop over it repeatedly pay for the
		/// copy each time.
		/// </summary>
		public AbstractStatistic[] AllStats
		{
			get
			{
				var list = new List<AbstractStatistic>();
				foreach (AbstractStatistic stat in primaryStats)
					list.Add(stat);
				foreach (AbstractStatistic stat in tacticalStats)
					list.Add(stat);
				foreach (AbstractStatistic stat in thresholds)
					list.Add(stat);
				foreach (AbstractStatistic stat in pools)
					list.Add(stat);
				foreach (AbstractStatistic stat in skills)
					list.Add(stat);
				return list.ToArray();
			}
		}

		public string[] AllStatNames
		{
			get
			{
				var list = new List<string>();
				foreach (AbstractStatistic stat in primaryStats)
					list.Add(stat.Name.ToLower());
				foreach (AbstractStatistic stat in tacticalStats)
					list.Add(stat.Name.ToLower());
				foreach (AbstractStatistic stat in thresholds)
					list.Add(stat.Name.ToLower());
				foreach (AbstractStatistic stat in pools)
					list.Add(stat.Name.ToLower());
				foreach (AbstractStatistic stat in skills)
					list.Add(stat.Name.ToLower());
				return list.ToArray();
			}
		}

		/// <summary>
		/// Only thresholds and pools count as generated here, both lowercased like AllStatNames.
		/// </summary>
		public string[] AllGeneratedStatNames
		{
			get
			{
				var list = new List<string>();
				foreach (AbstractStatistic stat in thresholds)
					list.Add(stat.Name.ToLower());
				foreach (AbstractStatistic stat in pools)
					list.Add(stat.Name.ToLower());
				return list.ToArray();
			}
		}

		/// <summary>
		/// Compares names case-insensitively over a fresh AllStats copy and keeps looping after a
		/// hit, so with duplicate names the last match (skills come last) wins. Returns null when
		/// nothing matches; a match whose runtime type isn't T makes the cast throw
		/// InvalidCastException.
		/// </summary>
		public T GetStat<T>(string name) where T : AbstractStatistic
		{
			T ret = null;
			foreach (AbstractStatistic stat in AllStats)
			{
				if (stat.Name.ToLower() == name.ToLower())
				{
					ret = (T)stat;
				}
			}
			return ret;
		}

		/// <summary>
		/// Appends without checking for an existing stat of the same name, so a duplicate is kept
		/// and GetStat returns the later one.
		/// </summary>
		public void SetupStat(AbstractStatistic stat, StatGroup statGroup)
		{
			switch (statGroup)
			{
				case StatGroup.PrimaryStats:
					primaryStats.Add(stat);
					break;
				case StatGroup.TacticalStats:
					tacticalStats.Add(stat);
					break;
				case StatGroup.Thresholds:
					thresholds.Add(stat);
					break;
				case StatGroup.Pools:
					pools.Add(stat);
					break;
				case StatGroup.Skills:
					skills.Add(stat);
					break;
				default:
					// Reached only for a StatGroup value outside the five handled cases.
					throw new ArgumentException(string.Format("must have a valid stat group: {0}", statGroup));
			}
		}

		/// <summary>
		/// Squares the value, so 3 gives 9 and -3 also gives 9.
		/// </summary>
		public static int Xp(int value)
		{
			return (int)Math.Pow(value, 2);
		}

		/// <summary>
		/// Adds half of each die's DieSize value (integer division) once per die in the pool, then
		/// squares the total. Dice therefore cost more together than apart: two dice whose size
		/// casts to 6 give 3 + 3 = 6 and an XP of 36, against 9 for one.
		/// </summary>
		public static int Xp(DicePool pool)
		{
			var ret = 0;
			foreach (DieSize size in pool.dice.Keys)
			{
				for (var i = 0; i < pool.dice[size]; i++)
				{
					ret += (int)size / 2;
				}
			}
			return Xp(ret);
		}

		/// <summary>
		/// Sections follow the same group order as AllStats, each stat written at Definition
		/// verbosity.
		/// </summary>
		public override string ToString()
		{
			StringBuilder setupString = new StringBuilder();
			setupString.Append("\n# Primary Stats\n\n");
			foreach (AbstractStatistic stat in primaryStats)
			{
				setupString.Append(stat.ToString(StringVerbosity.Definition));
			}
			setupString.Append("\n# Tactical Stats\n\n");
			foreach (AbstractStatistic stat in tacticalStats)
			{
				setupString.Append(stat.ToString(StringVerbosity.Definition));
			}
			setupString.Append("\n# Thresholds\n\n");
			foreach (AbstractStatistic stat in thresholds)
			{
				setupString.Append(stat.ToString(StringVerbosity.Definition));
			}
			setupString.Append("\n# Pools\n\n");
			foreach (AbstractStatistic stat in pools)
			{
				setupString.Append(stat.ToString(StringVerbosity.Definition));
			}
			setupString.Append("\n# Skills");
			// Groups skills by SkillCategory in enum declaration order and prints a title-cased
			// subheading only for categories that have members. Skills that aren't SkillStatistic
			// are left out by OfType.
			foreach (SkillCategory category in Enum.GetValues(typeof(SkillCategory)))
			{
				var list = skills.OfType<SkillStatistic>().Where(x => x.Category == category).ToList();
				if (list.Count > 0)
				{
					setupString.Append("\n\n## " + Utilities.TitleCase(category.ToString()));
					foreach (SkillStatistic statistic in list)
					{
						setupString.Append(statistic.ToString(StringVerbosity.Definition));
					}
				}
			}
			setupString.Append("\n\n# Limitations\n");
			foreach (KeyValuePair<string, decimal> pair in limitations)
			{
				setupString.Append(string.Format("\n- {0}: {1}", pair.Key, pair.Value));
			}
			setupString.Append("\n\n# Default Enabled Generated Stats\n");
			foreach (string generatedStat in defaultEnabledGeneratedStats)
			{
				setupString.Append("\n- " + generatedStat);
			}
			return setupString.ToString();
		}

		/// <summary>
		/// Divides by 50 as a float, squares, truncates and raises the result to at least 1: 100 XP
		/// gives 4, 75 XP gives 1.5² = 2.25 and so 2, and 0 XP gives 1.
		/// </summary>
		public static int GetEvFromXp(int xp)
		{
			return Convert.ToInt32(Math.Max(Math.Truncate(Math.Pow(xp / 50f, 2)), 1));
		}

		/// <summary>
		/// Takes the square root, multiplies by 50 and truncates: 4 EV gives 100 XP, 2 EV gives
		/// 70.71 and so 70. Truncation on both sides means a round trip can lose value, since 70 XP
		/// converts back to 1.96 and so 1 EV.
		/// </summary>
		public static int GetXpFromEv(int ev)
		{
			return Convert.ToInt32(Math.Truncate(Math.Sqrt(ev) * 50));
		}

		/// <summary>
		/// Builds the default rule set. Every stat is created with null as its first argument.
		/// </summary>
		public static GameRules CoreRules()
		{
			// Matched by index to the six thresholds added below. Each wound and trauma formula
			// starts from the name of the threshold before it, so graze, wound and trauma build on
			// each other in that order.
			var thresholdFormulas = new AbstractOperator[]
			{
				new Max("acrobatics", "athletics", "combat sense", "dodge"),
				new Add("physical graze", new Best("armor")),
				new Add("physical wound", new Divide(new Add("fitness", "endurance"), 2)),
				new Divide(new Sum("etiquette", "rapport", "streetwise", "deceive"), 2),
				new Add("mental graze", new Average("influence", "willpower")),
				new Multiply("mental wound", 2)
			};
			// Index 0 feeds the health pool and index 1 the mind pool. Every name used here also
			// appears in primaryStats or skills.
			var poolFormulas = new AbstractOperator[]
			{
				new Sum(
					new Divide(new Average("fitness", "willpower"), 2),
					new Average("endurance", "athletics", "survival", "hand to hand"),
					2
				),
				new Add(new Divide(new Sum("willpower", "knowledge", "creativity", "religion", "survival", "leadership",
										"streetwise", "arcana", "ki", "occult", "psy"), 5), 2)
			};
			var limitations = new Dictionary<string, decimal>
			{
				{ "disarmable", 0.5M }, { "small cost", 0.75M }, { "large cost", 0.5M }, { "once per scene", 0.333333333333M },
				{ "once per day", 0.25M }, { "mook", 0.25M }, { "rare trigger", 0.5M }, { "common trigger", 0.75M }
			};
			// The skills below name these primary stats as their second string argument, so
			// renaming one here means renaming it there too.
			List<AbstractStatistic> primaryStats = new List<AbstractStatistic>
			{
				new SquareValueStatistic(null, StatGroup.PrimaryStats, "agility"),
				new SquareValueStatistic(null, StatGroup.PrimaryStats, "creativity"),
				new SquareValueStatistic(null, StatGroup.PrimaryStats, "fitness"),
				new SquareValueStatistic(null, StatGroup.PrimaryStats, "influence"),
				new SquareValueStatistic(null, StatGroup.PrimaryStats, "knowledge"),
				new SquareValueStatistic(null, StatGroup.PrimaryStats, "perception"),
				new SquareValueStatistic(null, StatGroup.PrimaryStats, "willpower")
			};

			List<AbstractStatistic> skills = new List<AbstractStatistic>
			{
				new SkillStatistic(null, StatGroup.Skills, "business", "knowledge", SkillCategory.Academic),
				new SkillStatistic(null, StatGroup.Skills, "arts", "creativity", SkillCategory.Academic),
				new SkillStatistic(null, StatGroup.Skills, "crafts", "creativity", SkillCategory.Academic),
				new SkillStatistic(null, StatGroup.Skills, "medicine", "knowledge", SkillCategory.Academic),
				new SkillStatistic(null, StatGroup.Skills, "navigation", "creativity", SkillCategory.Academic),
				new SkillStatistic(null, StatGroup.Skills, "religion", "knowledge", SkillCategory.Academic),
				new SkillStatistic(null, StatGroup.Skills, "science", "knowledge", SkillCategory.Academic),
				new SkillStatistic(null, StatGroup.Skills, "survival", "creativity", SkillCategory.Academic),
				new SkillStatistic(null, StatGroup.Skills, "block", "fitness", SkillCategory.Combat),
				new SkillStatistic(null, StatGroup.Skills, "combat sense", "perception", SkillCategory.Combat),
				new SkillStatistic(null, StatGroup.Skills, "dodge", "agility", SkillCategory.Combat),
				new SkillStatistic(null, StatGroup.Skills, "endurance", "fitness", SkillCategory.Combat),
				new SkillStatistic(null, StatGroup.Skills, "gunnery", "perception", SkillCategory.Combat),
				new SkillStatistic(null, StatGroup.Skills, "hand to hand", "fitness", SkillCategory.Combat),
				new SkillStatistic(null, StatGroup.Skills, "siege weapons", "fitness", SkillCategory.Combat),
				new SkillStatistic(null, StatGroup.Skills, "melee", "agility", SkillCategory.Combat),
				new SkillStatistic(null, StatGroup.Skills, "pilot", "agility", SkillCategory.Combat),
				new SkillStatistic(null, StatGroup.Skills, "archery", "agility", SkillCategory.Combat),
				new SkillStatistic(null, StatGroup.Skills, "acrobatics", "agility", SkillCategory.Espionage),
				new SkillStatistic(null, StatGroup.Skills, "athletics", "fitness", SkillCategory.Espionage),
				new SkillStatistic(null, StatGroup.Skills, "info warfare", "knowledge", SkillCategory.Espionage),
				new SkillStatistic(null, StatGroup.Skills, "investigate", "perception", SkillCategory.Espionage),
				new SkillStatistic(null, StatGroup.Skills, "notice", "perception", SkillCategory.Espionage),
				new SkillStatistic(null, StatGroup.Skills, "stealth", "creativity", SkillCategory.Espionage),
				new SkillStatistic(null, StatGroup.Skills, "deceive", "influence", SkillCategory.Social),
				new SkillStatistic(null, StatGroup.Skills, "empathy", "perception", SkillCategory.Social),
				new SkillStatistic(null, StatGroup.Skills, "etiquette", "knowledge", SkillCategory.Social),
				new SkillStatistic(null, StatGroup.Skills, "leadership", "influence", SkillCategory.Social),
				new SkillStatistic(null, StatGroup.Skills, "provoke", "influence", SkillCategory.Social),
				new SkillStatistic(null, StatGroup.Skills, "rapport", "influence", SkillCategory.Social),
				new SkillStatistic(null, StatGroup.Skills, "streetwise", "influence", SkillCategory.Social),
				new SkillStatistic(null, StatGroup.Skills, "arcana", "knowledge", SkillCategory.Special),
				new SkillStatistic(null, StatGroup.Skills, "ki", "willpower", SkillCategory.Special),
				new SkillStatistic(null, StatGroup.Skills, "occult", "influence", SkillCategory.Special),
				new SkillStatistic(null, StatGroup.Skills, "psy", "creativity", SkillCategory.Special),
			};

			List<AbstractStatistic> tacticalStats = new List<AbstractStatistic>
			{
				new OffsetStatistic(null, StatGroup.TacticalStats, "scale"),
				new OffsetStatistic(null, StatGroup.TacticalStats, "speed"),
				new OffsetStatistic(null, StatGroup.TacticalStats, "range"),
				new OffsetStatistic(null, StatGroup.TacticalStats, "area", -1, 3),
				new DicePoolStatistic(null, StatGroup.TacticalStats, "damage"),
				new OffsetStatistic(null, StatGroup.TacticalStats, "armor"),
			};

			// Added one by one in formula index order; reordering these lines or the formula array
			// would attach a formula to the wrong threshold.
			List<AbstractStatistic> thresholds = new List<AbstractStatistic>();
			thresholds.Add(new GeneratedStatistic(null, StatGroup.Thresholds, "physical graze", thresholdFormulas[0]));
			thresholds.Add(new GeneratedStatistic(null, StatGroup.Thresholds, "physical wound", thresholdFormulas[1]));
			thresholds.Add(new GeneratedStatistic(null, StatGroup.Thresholds, "physical trauma", thresholdFormulas[2]));
			thresholds.Add(new GeneratedStatistic(null, StatGroup.Thresholds, "mental graze", thresholdFormulas[3]));
			thresholds.Add(new GeneratedStatistic(null, StatGroup.Thresholds, "mental wound", thresholdFormulas[4]));
			thresholds.Add(new GeneratedStatistic(null, StatGroup.Thresholds, "mental trauma", thresholdFormulas[5]));

			// Each pool lists, as strings, the names of three thresholds added above; those
			// strings must match the threshold names exactly.
			List<AbstractStatistic> pools = new List<AbstractStatistic>
			{
				new PointPoolStatistic(null, StatGroup.Pools, "health", poolFormulas[0], new string[] { "physical graze", "physical wound", "physical trauma" }),
				new PointPoolStatistic(null, StatGroup.Pools, "mind", poolFormulas[1], new string[] { "mental graze", "mental wound", "mental trauma" }),
			};

			// Neither storage nor defaultEnabledGeneratedStats is set, so the result has a null
			// storage and an empty default list.
			return new GameRules(primaryStats, skills, tacticalStats, thresholds, pools, limitations);
		}
	}
}
