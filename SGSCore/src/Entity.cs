/*
 * Models a game entity whose xp total, per-category skill focus and Markdown/HTML stat block are
 * all derived from its statistics, aspects, flaws, limitations and equipment. Its statistics are
 * deep copies of templates in the storage's GameRules, keyed by lowercase name and owned by the
 * entity. Most mutators end in CheckRecalc, which raises PropertyChanged and runs Recalculate only
 * while AutoRecalc is on, and edits to the three observable string collections are routed there
 * too. Recalculate rebuilds the xp breakdown, resolves equipment names into entities from the same
 * Storage, scales xp by limitation multipliers, computes skill focus, and then regenerates both
 * brackets. While AutoRecalc is off, Xp, XpBreakdown and the brackets keep whatever the last
 * recalculation produced.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using System.Text;

namespace SGSCore {
  /// <summary>
  /// Members marked [JsonIgnore] are derived or supplied at runtime and are not written by
  /// Newtonsoft.Json: AutoRecalc, Storage, Pools, Thresholds, the brackets, Xp and XpBreakdown.
  /// After deserialization, PopulateStats refills the statistic dictionaries from the rules.
  /// </summary>
  [Serializable]
  public class Entity : System.ComponentModel.INotifyPropertyChanged, INameable {
    /// <summary>
    /// Only CheckRecalc raises this event, using the names "CheckRecalc" and "Xp".
    /// </summary>
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Subscribes the three collections created by the field initializers. A collection assigned
    /// later through Limitations, Aspects or Flaws is subscribed by that setter instead.
    /// </summary>
    private void SetupEvents() {
      limitations.CollectionChanged += new NotifyCollectionChangedEventHandler(OnPropertyChanged);
      aspects.CollectionChanged     += new NotifyCollectionChangedEventHandler(OnPropertyChanged);
      flaws.CollectionChanged       += new NotifyCollectionChangedEventHandler(OnPropertyChanged);
    }
    /// <summary>
    /// Runs on every add or remove in limitations, aspects and flaws, so an edit made directly on a
    /// collection still reaches CheckRecalc. The console trace is printed only while AutoRecalc is
    /// on.
    /// </summary>
    void OnPropertyChanged(object sender, NotifyCollectionChangedEventArgs e) {
      if(autoRecalc)
        Console.WriteLine("OnPropertyChanged Fired!");
      CheckRecalc();
    }
    /// <summary>
    /// CallerMemberName fills in the caller's name when propertyName is omitted, but CheckRecalc
    /// always passes the names explicitly.
    /// </summary>
    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "") {
      PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Both notifications are raised before any recalculation. With AutoRecalc off, nothing is
    /// recomputed.
    /// </summary>
    public void CheckRecalc() {
      NotifyPropertyChanged(nameof(CheckRecalc));
      NotifyPropertyChanged(nameof(Xp));
      if (autoRecalc) {
        Recalculate();
      }
    }

    /// <summary>
    /// Rebuilds all derived state in a fixed order: the breakdown, equipment resolution, pools and
    /// thresholds, the summed and limitation-scaled xp, skill focus, and finally the brackets,
    /// which read everything produced before them.
    /// </summary>
    public void Recalculate() {
      // Every key exists from the start, including one "skills"-prefixed key per SkillCategory
      // name, so each category is present even when its xp is zero.
      xpBreakdown = new Dictionary<string, int> {
        ["aspectXp"] = 0,
        ["flawXp"] = 0,
        ["primaryStatXp"] = 0,
        ["tacticalStatXp"] = 0,
        ["equipXp"] = 0
      };
      var xpPrefix = "skills";
      var categoryNames = Enum.GetNames(typeof(SkillCategory));
      foreach(var n in categoryNames) {
        xpBreakdown.Add(xpPrefix + n, 0);
      }

      // Each aspect and each flaw costs a flat amount. For example, 3 aspects at an aspect value
      // of 2 give an aspectXp of 6.
      xpBreakdown["aspectXp" ] = (aspects == null ? 0 : aspects.Count * GameRules.aspectValue);
      xpBreakdown["flawXp"   ] = (flaws == null   ? 0 : flaws.Count   * GameRules.flawValue  );

      if (primaryStats != null) {
        foreach (AbstractStatistic s in primaryStats.Values) {
          // Primary statistics are weighted by the rules' multiplier, while tactical statistics
          // below are added unweighted.
          xpBreakdown["primaryStatXp"] += s.Xp * GameRules.primaryStatMultiplier;
        }
      }

      if (tacticalStats != null) {
        foreach (var s in tacticalStats.Values) {
          xpBreakdown["tacticalStatXp"] += s.Xp;
        }
      }

      if (skills != null) {
        foreach (SkillStatistic s in skills.Values) {
          // Each skill is recalculated before its Xp is read, and that xp goes to the key for the
          // skill's own category.
          s.Recalculate();
          var xpKey = xpPrefix + s.Category;
          xpBreakdown[xpKey] += s.Xp;
        }
      }

      if (equipment != null) {
        // The keys are copied to an array because the loop both overwrites and removes entries.
        var keys = equipment.Keys.ToArray();
        foreach (var entName in keys) {
          // Each key is looked up again in storage and its value replaced with the stored entity,
          // which fills the null placeholders left by AddEquipmentItem(string) and DeepClone.
          // Names that are blank or unknown to storage are dropped from equipment.
          if (!String.IsNullOrWhiteSpace(entName) && storage.HasEntity(entName)) {
            var ent = storage.GetEntity(entName, false);
            equipment[entName] = ent;
            xpBreakdown["equipXp"] += ent.Xp;
          } else {
            Console.WriteLine(name + " entity Couldn't find item named " + entName);
            equipment.Remove(entName);
          }
        }
      }

      if (pools != null) {
        // Pools and thresholds are recalculated after the statistics above. The casts require pool
        // entries to be PointPoolStatistic and threshold entries to be GeneratedStatistic.
        foreach (PointPoolStatistic stat in pools.Values) {
          stat.Recalculate();
        }
      }

      if (thresholds != null) {
        foreach (GeneratedStatistic stat in thresholds.Values) {
          stat.Recalculate();
        }
      }

      // xp is the plain sum of every breakdown value, including each per-category skill key.
      xp = 0;
      foreach (var val in xpBreakdown.Values.ToArray()) {
        xp += val;
      }

      var modifier = 1.0m;
      // The limitations are copied to an array because unknown names are removed inside the loop.
      var limits = limitations.ToArray();
      // A removal recalculates the entity when AutoRecalc is on and so overwrites xp; the sum is kept.
      var total = xp;
      // Modifiers multiply together. Limitations worth 0.5 and 0.8 give 0.4, so a sum of 133
      // becomes 53.2 and is truncated to 53. Names the rules lack are removed here, which lets
      // GenerateMdBracket look up every remaining limitation.
      foreach (var limitation in limits) {
        if (storage.GameRules.limitations.ContainsKey(limitation))
          modifier *= storage.GameRules.limitations[limitation];
        else
          limitations.Remove(limitation);
      }

      xp = (int)Math.Truncate(total * modifier);

      // generate focus xp and points
      focusPoints = new Dictionary<SkillCategory, float>();
      // Every SkillCategory starts at zero, so the additions and the percentage step below can
      // index any category.
      focusXp = new Dictionary<SkillCategory, float>();
      foreach (SkillCategory category in Enum.GetValues(typeof(SkillCategory))) {
        focusPoints[category] = 0;
        focusXp[category] = 0;
      }

      var totalPoints = 0f;
      var totalXp = 0f;

      // These are the start values for the scan. With no used skills, the highest stays 0 and the
      // lowest stays int.MaxValue, which keeps the range out of the bracket.
      highestSkillInt = 0;
      lowestSkillInt = int.MaxValue;

      var skillStats = new List<SkillStatistic>();
      // Only used skills count, both the entity's own and each equipped item's. This relies on
      // equipment having been resolved in the step above.
      skillStats.AddRange(skills.Values.OfType<SkillStatistic>().Where(x => x.IsUsed));
      // for all items equipped, add their skills
      if (equipment != null)
        foreach (var i in equipment.Values) {
          skillStats.AddRange(i.skills.Values.OfType<SkillStatistic>().Where(x => x.IsUsed));
        }

      foreach (var stat in skillStats) {
        // A skill owned by this entity is totalled with no context entity, while an equipped
        // item's skill is totalled with this entity passed in.
        var val = stat.owner == this ? stat.Total(null).TotalBonus : stat.Total(this).TotalBonus;
        focusPoints[stat.Category] +=  val;
        focusXp    [stat.Category]  +=  stat.Xp;

        totalPoints += val;
        totalXp += stat.Xp;

        // The comparison is strict, so highestSkillStat is the first skill that reaches the top
        // value.
        if (val > highestSkillInt) {
          highestSkillInt = val;
          highestSkillStat = stat;
        }
        if(val < lowestSkillInt) {
          lowestSkillInt = val;
        }
      }

      // order the focuspoints by value
      focusPoints = focusPoints.OrderByDescending(x => x.Value).ToDictionary(x => x.Key, x => x.Value);
      // Both dictionaries are rebuilt sorted by value, highest first. The bracket header walks
      // focusXp in this order.
      focusXp     = focusXp.OrderByDescending(     x => x.Value).ToDictionary(x => x.Key, x => x.Value);

      // convert focusPoint values to a 0-100 integer based on TotalPoints
      foreach (SkillCategory category in Enum.GetValues(typeof(SkillCategory))) {
        // Each category's points become an integer percentage of all points: 30 of 120 gives 25.
        // The cast truncates, so the percentages can add up to less than 100.
        if (focusPoints.ContainsKey(category))
          focusPoints[category] = (int)((focusPoints[category] / totalPoints) * 100);
      }

      // The brackets come last because they read xp, the focus data and the skill range computed
      // above.
      GenerateBrackets();
    }
    /// <summary>
    /// The HTML is converted from the freshly built Markdown with MarkdownSharp, so both brackets
    /// describe the same state.
    /// </summary>
    private void GenerateBrackets() {
      GenerateMdBracket();

      var markdown = new MarkdownSharp.Markdown();
      htmlBracket = markdown.Transform(markdownBracket);
    }

    /// <summary>
    /// Builds the Markdown stat block: a heading with the name, an xp line, nested limitation
    /// lines, aspects, flaws, each statistic group, skills grouped by category, and then the
    /// equipped items.
    /// </summary>
    private void GenerateMdBracket() {
      var sb = new StringBuilder();
      var indent = "\t- ";
      var n = "\n";

      // HEADER
      sb.Append("# " + name + n);
      // Each header part ends with ", " so the next part can follow directly.
      sb.Append($"- {xp.ToString("N0")} xp, ");
      // Focus is shown only without the "no actions" limitation, listing a category's skill xp
      // when its share of skill points is above 10 percent. With "no actions", the ", " after the
      // xp figure is cut instead.
      if (!limitations.Contains("no actions")) {
        foreach (var kvp in focusXp) {
          if (focusPoints[kvp.Key] > 10)
            sb.Append($"{kvp.Value} {kvp.Key}, ");
        }

        // The range appears only when the bounds differ and neither is zero. For example, skill
        // totals of 2 and 5 give "range: 2–5".
        if (highestSkillInt != 0 && lowestSkillInt != 0 && highestSkillInt != lowestSkillInt)
          sb.Append($"range: {lowestSkillInt}–{highestSkillInt}");
      } else
        sb.Length -= 2;

      // ------ LIMITATIONS~! ---------------
      if (limitations != null && limitations.Count > 0) {
        // Each limitation is shown with its multiplier from the rules. Recalculate has already
        // removed any name the rules do not define.
        foreach (var limit in limitations) {
          var mod = storage.GameRules.limitations[limit];
          sb.Append($"{n}\t- {limit} (× {mod})");
        }
      }

      // Free-form limitation notes follow as one more nested line.
      if (!string.IsNullOrWhiteSpace(limitationNotes))
        sb.Append(n + "\t- " + limitationNotes);
      sb.Append(n);

      // ------ ASPECTS & FLAWS ---------

      sb.Append(aspects != null && aspects.Count > 0 ? "- **Aspects:** " + string.Join(", ", aspects) + n : "");
      // Aspects and flaws each get a comma-joined line, but only when the collection is non-empty.
      sb.Append(flaws != null && flaws.Count > 0     ? "- **Flaws:** " + string.Join(", ", flaws) + n     : "");

      // ------ ALL OUR STATS -----------
      AppendStatList(sb, "Stats", primaryStats, indent, n);
      AppendStatList(sb, "Tactical", tacticalStats, indent, n);
      // Pools are listed verbosely, and the other groups as heading and value.
      AppendStatList(sb, "Pools", pools, indent, n, StringVerbosity.Verbose);
      AppendStatList(sb, "Thresholds", Thresholds, indent, n);

      // Skills are grouped under one sub-heading per SkillCategory, in enum order. Categories with
      // no used skill are skipped, and skill lines sit one tab deeper than the indent string.
      if (Utilities.NonEmpty(skills)) {
        sb.Append("- **Skills**" + n);
        foreach (SkillCategory category in Enum.GetValues(typeof(SkillCategory))) {
          var categorySkills = skills.Values.OfType<SkillStatistic>().Where(x => x.Category == category && x.IsUsed).ToList();
          if (categorySkills.Count > 0) {
            sb.Append($"\t- **{category}**" + n);
            sb.Append(string.Join("", categorySkills.Select(x => "\t" + indent + x.ToString(StringVerbosity.Verbose, null) + n)));
          }
        }
      }

      // Each equipped item is written by MdItemBracket at indent level 1 under the Equipment
      // heading.
      if (Utilities.Exists(equipment)) {
        sb.Append("- **Equipment**" + n);
        foreach (var item in equipment.Select(x => x.Value)) {
          MdItemBracket(sb, item, 1);
        }
      }

      // GenerateBrackets converts this text to HTML right after.
      markdownBracket = sb.ToString();
    }

    /// <summary>
    /// Writes a bold heading plus one indented line per used statistic. A group that
    /// Utilities.NonEmpty rejects gets no heading at all.
    /// </summary>
    private void AppendStatList(StringBuilder md, string listName, Dictionary<string, AbstractStatistic> stats, string i, string n, StringVerbosity stringVerbosity = StringVerbosity.HeadingAndValue) {
      if (Utilities.NonEmpty(stats)) {
        md.Append("- **" + listName + "**" + n);
        md.Append(string.Join("", stats.Values.Where(x => x.IsUsed).Select(x => i + x.ToString(stringVerbosity, null) + n)));
      }
    }

    /// <summary>
    /// Writes one equipped item as a list line with its name and xp. One tab deeper, it adds single
    /// comma-joined lines for the item's limitations, aspects, flaws, each statistic group, skills
    /// and the item's own equipment.
    /// </summary>
    private void MdItemBracket(StringBuilder sb, Entity item, int indent = 0) {
      // HEADER
      var tabs = new string('\t', indent);
      var tabs1 = new string('\t', indent + 1);

      sb.Append(tabs + "- " + item.Name + " (" + item.Xp.ToString("N0") + "xp)" + "\n");

      // ------ LIMITATIONS~! ---------------
      List<string> lims = new List<string>();
      // Multipliers come from this entity's storage rules, and the item's notes are joined into
      // the same list.
      lims.AddRange(item.limitations.Select(x => $"{x} (× {storage.GameRules.limitations[x]}) "));

      if (!string.IsNullOrWhiteSpace(item.limitationNotes))
        lims.Add(item.limitationNotes);

      if (lims.Count > 0) {
        sb.Append(tabs1 + "- Limitations: ");
        sb.Append(string.Join(", ", lims));
        sb.Append("\n");
      }

      // ------ ASPECTS & FLAWS ---------
      sb.Append(Utilities.Exists(item.Aspects) ? tabs1 + "- Aspects: " + string.Join(", ", item.Aspects) + "\n" : "");
      sb.Append(Utilities.Exists(item.Flaws)   ? tabs1 + "- Flaws: " + string.Join(", ", item.Flaws) + "\n"     : "");

      sb.Append(Utilities.NonEmpty(item.PrimaryStats) ? tabs1 + "- Stats: " + string.Join(", ", item.PrimaryStats.Values.Where(x => x.IsUsed).Select(x => x.ToString(StringVerbosity.HeadingAndValue, null))) + "\n" : "");
      sb.Append(Utilities.NonEmpty(item.TacticalStats) ? tabs1 + "- Tactical: " + string.Join(", ", item.TacticalStats.Values.Where(x => x.IsUsed).Select(x => x.ToString(StringVerbosity.HeadingAndValue, null))) + "\n" : "");
      sb.Append(Utilities.NonEmpty(item.Thresholds) ? tabs1 + "- Thresholds: " + string.Join(", ", item.Thresholds.Values.Where(x => x.IsUsed).Select(x => x.ToString(StringVerbosity.HeadingAndValue, null))) + "\n" : "");
      sb.Append(Utilities.NonEmpty(item.Pools) ? tabs1 + "- Pools: " + string.Join(", ", item.Pools.Values.Where(x => x.IsUsed).Select(x => x.ToString(StringVerbosity.HeadingAndValue, null))) + "\n" : "");

      // Item skills are rendered with this entity as context, while the other groups pass null.
      // This matches Recalculate, which totals an item's skills with the wearer.
      sb.Append(Utilities.NonEmpty(item.Skills) ? tabs1 + "- Skills: " + string.Join(", ", item.Skills.Values.Where(x => x.IsUsed).Select(x => x.ToString(StringVerbosity.HeadingAndValue, this))) + "\n" : "");
      // The item's own equipment is not expanded further; it is listed as title-cased names with
      // their xp.
      sb.Append(Utilities.Exists(item.Equipment) ? tabs1 + "- Equipment: " + string.Join(", ", item.Equipment.Select(x => Utilities.TitleCase(x.Value.Name) + " " + x.Value.Xp.ToString())) + "\n" : "");
    }

    /// <summary>
    /// Off by default, so changes only raise notifications until AutoRecalc is set. DeepClone
    /// relies on this while it fills in a clone.
    /// </summary>
    private bool autoRecalc = false;

    /// <summary>
    /// Holds the limitation-scaled total written by Recalculate, exposed read-only as Xp.
    /// </summary>
    private int xp = 0;

    /// <summary>
    /// Supplies GameRules for templates and limitation multipliers, and resolves equipment names to
    /// entities.
    /// </summary>
    private Storage storage;

    // ------- Properties! -------------
    private string name;
    /// <summary>
    /// Setting the name recalculates because the bracket heading shows it.
    /// </summary>
    public string Name {
      get => name;
      set {
        name = value;
        CheckRecalc();
      }
    }

    private EntityType entityType;
    public EntityType EntityType {
      get => entityType;
      set {
        entityType = value;
        // Setting the type to Character switches on every generated statistic by setting each one
        // to "0", and Regular switches them all off.
        EnableStatsBasedOnType();
        CheckRecalc();
      }
    }
    /// <summary>
    /// Turning AutoRecalc on runs CheckRecalc at once, so derived values catch up with changes made
    /// while it was off.
    /// </summary>
    [JsonIgnore]
    public bool AutoRecalc {
      get => autoRecalc;
      set {
        autoRecalc = value;
        CheckRecalc();
      }
    }

    /// <summary>
    /// These collections are observable so that direct edits reach OnPropertyChanged through
    /// SetupEvents.
    /// </summary>
    private ObservableCollection<string> limitations = new ObservableCollection<string>();
    private ObservableCollection<string> aspects     = new ObservableCollection<string>();
    private ObservableCollection<string> flaws       = new ObservableCollection<string>();

    /// <summary>
    /// The statistic dictionaries are keyed by lowercase name and filled from the rules by the
    /// constructor. Equipment maps item names to entities, holding null until Recalculate resolves
    /// them.
    /// </summary>
    private Dictionary<string, AbstractStatistic> primaryStats = new Dictionary<string, AbstractStatistic>();
    private Dictionary<string, AbstractStatistic> skills        = new Dictionary<string, AbstractStatistic>();
    private Dictionary<string, AbstractStatistic> tacticalStats = new Dictionary<string, AbstractStatistic>();
    private Dictionary<string, Entity>            equipment     = new Dictionary<string, Entity>();
    private Dictionary<string, AbstractStatistic> pools         = new Dictionary<string, AbstractStatistic>();
    private Dictionary<string, AbstractStatistic> thresholds    = new Dictionary<string, AbstractStatistic>();

    /// <summary>
    /// A newly assigned collection is subscribed before the recalculation runs.
    /// </summary>
    public ObservableCollection<string> Aspects {
      get => aspects;
      set {
        aspects = value;
        aspects.CollectionChanged += new NotifyCollectionChangedEventHandler(OnPropertyChanged);
        CheckRecalc();
      }
    }
    public ObservableCollection<string> Flaws {
      get => flaws;
      set {
        flaws = value;
        flaws.CollectionChanged += new NotifyCollectionChangedEventHandler(OnPropertyChanged);
        CheckRecalc();
      }
    }

    /// <summary>
    /// Merges rather than replaces. An incoming statistic whose name already exists has its Value
    /// copied over; any other is added as a deep copy owned by this entity. Every incoming value
    /// must be a SettableStatistic and every new one a DiceValueStatistic, and assigning null
    /// clears the dictionary.
    /// </summary>
    public Dictionary<string, AbstractStatistic> PrimaryStats {
      get => primaryStats;
      set {
        if (value != null)
          foreach (var _s in value.Values) {
            var s = (SettableStatistic)_s;
            if (primaryStats.ContainsKey(s.Name)) {
              ((SettableStatistic)primaryStats[s.Name]).Value = s.Value;
            } else {
              primaryStats.Add(s.Name, (DiceValueStatistic)s.DeepCopy(this));
            }
          } else
          primaryStats.Clear();
        CheckRecalc();
      }
    }

    /// <summary>
    /// These setters swap the dictionary reference outright, with no copying and no change of
    /// owner.
    /// </summary>
    public Dictionary<string, AbstractStatistic> Skills       { get => skills;       set { skills = value;       CheckRecalc(); } }
    public Dictionary<string, AbstractStatistic> TacticalStats { get => tacticalStats; set { tacticalStats = value; CheckRecalc(); } }
    public Dictionary<string, Entity>            Equipment     { get => equipment;     set { equipment = value;     CheckRecalc(); } }

    public string Description { get => description; set { description = value; CheckRecalc(); } }

    public ObservableCollection<string> Limitations {
      get => limitations;
      set {
        limitations = value;
        limitations.CollectionChanged += new NotifyCollectionChangedEventHandler(OnPropertyChanged);
        CheckRecalc();
      }
    }
    public string LimitationNotes { get => limitationNotes; set { limitationNotes = value; CheckRecalc(); } }

    /// <summary>
    /// Moving to another storage removes the entity from the old one and adds it to the new one.
    /// Setting null only detaches the entity and does not recalculate.
    /// </summary>
    [JsonIgnore]
    public Storage Storage {
      get => storage;
      set {
        if (value == null) {
          if (storage != null)
            storage.RemoveEntity(this);
          storage = null;
        } else if (storage != null) {
            storage.RemoveEntity(this);
            storage = value;
            storage.AddEntity(this);
            CheckRecalc();
        } else {
            storage = value;
            storage.AddEntity(this);
            CheckRecalc();
        }
      }
    }

    /// <summary>
    /// Pools and thresholds cannot be assigned. Their contents come from the rules through
    /// PopulateStats and are switched on or off through SetStat or AddCharacterStats.
    /// </summary>
    [JsonIgnore]
    public Dictionary<string, AbstractStatistic> Pools { get => pools; }
    [JsonIgnore]
    public Dictionary<string, AbstractStatistic> Thresholds { get => thresholds; }


    // ------- Calculated Variables -------
    string description, markdownBracket, htmlBracket;
    string limitationNotes;

    /// <summary>
    /// Derived values written by Recalculate; they stay null until it first runs.
    /// </summary>
    Dictionary<string, int> xpBreakdown;
    Dictionary<SkillCategory, float> focusPoints;
    Dictionary<SkillCategory, float> focusXp;

    /// <summary>
    /// The skill range from the last Recalculate; highestSkillStat is the first skill that reached
    /// the top value.
    /// </summary>
    SkillStatistic highestSkillStat;
    int highestSkillInt;
    int lowestSkillInt;

    /// <summary>
    /// These read-only views of derived state are skipped by JSON because Recalculate rebuilds
    /// them.
    /// </summary>
    [JsonIgnore]
    public string MarkdownBracket { get => markdownBracket; }
    [JsonIgnore]
    public string HtmlBracket     { get => htmlBracket; }
    [JsonIgnore]
    public int Xp                 { get => xp; }
    [JsonIgnore]
    public Dictionary<string, int> XpBreakdown { get => xpBreakdown; }

    /// <summary>
    /// PopulateStats reads storage.GameRules, so the storage must carry its rules at construction.
    /// The entity is not added to storage here.
    /// </summary>
    public Entity(Storage storage)
    {
      if (storage == null) {
        Console.WriteLine("Warning: Entity not given a storage object to exist in.");
      }
      this.storage = storage;

      SetupEvents();
      // Nothing is recalculated during construction, so Xp is 0 and the breakdown and brackets are
      // null until Recalculate first runs.
      PopulateStats();
    }

    private void PopulateStats() {
      PopulateExistingStatDict(storage.GameRules.primaryStats,    ref primaryStats,    this);
      PopulateExistingStatDict(storage.GameRules.tacticalStats,   ref tacticalStats,   this);
      PopulateExistingStatDict(storage.GameRules.skills,          ref skills,          this);
      PopulateExistingStatDict(storage.GameRules.pools,           ref pools,           this);
      PopulateExistingStatDict(storage.GameRules.thresholds,      ref thresholds,      this);
    }

    /// <summary>
    /// After deserialization, adds any rule statistic the saved data lacks and makes every entry
    /// owned by this entity again. Saved entries under the same lowercase key keep their saved
    /// values.
    /// </summary>
    [OnDeserialized]
    void PopulateOnDeserialize(StreamingContext context) {
      PopulateStats();
    }

    /// <summary>
    /// Routes a text value to the statistic group named by the rules template. For primary,
    /// tactical and skill statistics, null, "" or "-1" switch the statistic off and any other text
    /// is parsed into it. For pools and thresholds, only null or "-1" switch off, and any other
    /// value, "" included, switches on without being parsed, so "0" enables a pool.
    /// </summary>
    public void SetStat(string statName, string value) {
      // Lowercased so that it matches the dictionary keys.
      statName = statName.ToLower();

      if (string.IsNullOrWhiteSpace(statName))
        throw new ArgumentNullException();

      var stat = storage.GameRules.GetStat<AbstractStatistic>(statName);

      if (stat == null)
        throw new ArgumentException(statName + " is not a SettableStatistic");

      switch (stat.statGroup) {
        case StatGroup.PrimaryStats:
          SetStatOrNullByGroup(ref primaryStats, statName, value);
          break;
        case StatGroup.TacticalStats:
          SetStatOrNullByGroup(ref tacticalStats, statName, value);
          break;
        case StatGroup.Skills:
          SetStatOrNullByGroup(ref skills, statName, value);
          break;
        case StatGroup.Pools:
          pools[statName].IsUsed = !(value == "-1" || value == null);
          break;
        case StatGroup.Thresholds:
          thresholds[statName].IsUsed = !(value == "-1" || value == null);
          break;
        default:
          Console.WriteLine("Wrong Type: " + stat.statGroup.ToString());
          break;
      }

      CheckRecalc();
    }

    /// <summary>
    /// Switches on every primary statistic, pool and threshold, plus a "speed" tactical statistic
    /// if one exists. Other tactical statistics and all skills are left as they are.
    /// </summary>
    public void AddCharacterStats() {
      foreach (var x in primaryStats.Values) {
        x.IsUsed = true;
      }
      foreach (PointPoolStatistic x in pools.Values) {
        x.IsUsed = true;
      }
      foreach (GeneratedStatistic x in thresholds.Values) {
        x.IsUsed = true;
      }

      if (tacticalStats.ContainsKey("speed")) {
        tacticalStats["speed"].IsUsed = true;
      }
      CheckRecalc();
    }

    /// <summary>
    /// Blank text throws, and duplicates are allowed. Adding to a subscribed collection also raises
    /// CollectionChanged, so with AutoRecalc on, Recalculate runs twice.
    /// </summary>
    public void AddAspect(string aspect) {
      if (string.IsNullOrWhiteSpace(aspect))
        throw new ArgumentNullException($"`{name}` flaw cannot be null");
      if (aspects == null)
        aspects = new ObservableCollection<string>();
      aspects.Add(aspect);

      CheckRecalc();
    }

    /// <summary>
    /// Matching ignores case because the loop swaps target for the stored spelling, with the last
    /// match winning, so "Brave" removes "brave". If nothing matches, nothing is removed but
    /// CheckRecalc still runs.
    /// </summary>
    public void RemoveAspect(string target) {
      if (aspects != null) {
        foreach (var a in aspects) {
          if (a.ToLower() == target.ToLower())
            target = a;
        }
        aspects.Remove(target);
        CheckRecalc();
      }
    }

    /// <summary>
    /// RemoveAt throws for an index outside the collection.
    /// </summary>
    public void RemoveAspect(int index) {
      if (aspects != null) {
        aspects.RemoveAt(index);
        CheckRecalc();
      }
    }

    /// <summary>
    /// Follows the same rules as AddAspect.
    /// </summary>
    public void AddFlaw(string flaw) {
      if (string.IsNullOrWhiteSpace(flaw))
        throw new ArgumentNullException($"`{name}` flaw cannot be null");
      if (flaws == null)
        flaws = new ObservableCollection<string>();

      flaws.Add(flaw);

      CheckRecalc();
    }

    /// <summary>
    /// Matches case-insensitively, like RemoveAspect(string).
    /// </summary>
    public void RemoveFlaw(string target) {
      if (flaws != null) {
        foreach (var f in flaws) {
          if (f.ToLower() == target.ToLower())
            target = f;
        }
        flaws.Remove(target);
        CheckRecalc();
      }
    }

    public void RemoveFlaw(int index) {
      if (flaws != null) {
        flaws.RemoveAt(index);
        CheckRecalc();
      }
    }

    /// <summary>
    /// Adds a name-only placeholder that Recalculate looks up in storage. A name already present is
    /// ignored, and a name storage does not know is dropped during that lookup.
    /// </summary>
    public void AddEquipmentItem(string name) {
      if (string.IsNullOrWhiteSpace(name))
        throw new ArgumentNullException();

      if (equipment == null)
        equipment = new Dictionary<string, Entity>();
      if (!equipment.ContainsKey(name)) {
        equipment.Add(name, null);
        CheckRecalc();
      }
    }

    /// <summary>
    /// Keyed by the entity's name, and Dictionary.Add throws if that name is already equipped.
    /// Recalculate later replaces the value with the storage entity of the same name, or drops it
    /// if storage has none.
    /// </summary>
    public void AddEquipmentItem(Entity entity) {
      if (entity == null)
        throw new ArgumentNullException();
      if (equipment == null)
        equipment = new Dictionary<string, Entity>();
      equipment.Add(entity.name, entity);

      CheckRecalc();
    }

    public void RemoveEquipmentItem(string target) {
      if (equipment != null) {
        // Matched on the keys, since an item added by name holds null until Recalculate.
        foreach (var e in equipment.Keys) {
          if (e.ToLower() == target.ToLower())
            target = e;
        }
        equipment.Remove(target);
        CheckRecalc();
      }
    }

    /// <summary>
    /// Sets equipment to null without recalculating. Recalculate and the bracket code check for
    /// null, and the Add methods create a new dictionary.
    /// </summary>
    public void RemoveAllEquipmentItems() {
      equipment = null;
    }

    /// <summary>
    /// The clone gets the next free name in storage and deep copies of the primary, tactical,
    /// skill, pool and threshold statistics, and its own copies of the limitation, aspect and flaw
    /// collections. Its equipment is listed by name only and is resolved from storage during
    /// Recalculate.
    /// </summary>
    public Entity DeepClone() {
      // autoRecalc is set first in the initializer, so the Limitations, Aspects and Flaws setters
      // only notify. The name is picked against every entity in storage so it does not collide.
      var c = new Entity(storage) {
        autoRecalc = false,
        name = Utilities.NextName(name, storage.Entities.Select(x => x.name).ToArray()),
        entityType = entityType,

        Limitations = new ObservableCollection<string>(limitations),
        limitationNotes = limitationNotes,

        Aspects = new ObservableCollection<string>(aspects),
        Flaws = new ObservableCollection<string>(flaws)
      };

      // Replaces the dictionaries the constructor populated with deep copies owned by the clone,
      // which keep this entity's values.
      CopyStatDictToNew(primaryStats, out c.primaryStats, c);
      CopyStatDictToNew(tacticalStats, out c.tacticalStats, c);
      CopyStatDictToNew(skills, out c.skills, c);
      CopyStatDictToNew(pools, out c.pools, c);
      CopyStatDictToNew(thresholds, out c.thresholds, c);

      c.equipment = new Dictionary<string, Entity>();
      if (equipment != null)
        foreach (var e in equipment.Keys)
          c.equipment[e] = null;

      // Recalculate resolves the clone's equipment names and fills in its derived values before
      // the clone joins storage.
      c.autoRecalc = true;
      c.Recalculate();
      storage.AddEntity(c);
      return c;
    }

    public override string ToString()
    {
      return Name;
    }

    /// <summary>
    /// Other entity types leave the generated statistics untouched. Each SetStat call runs
    /// CheckRecalc, so with AutoRecalc on the entity recalculates once per statistic.
    /// </summary>
    private void EnableStatsBasedOnType() {
      if (entityType == EntityType.Character || entityType == EntityType.Regular) {
        foreach (var name in storage.GameRules.AllGeneratedStatNames) {
          SetStat(name, entityType == EntityType.Character ? "0" : null);
        }
      }
    }

    /// <summary>
    /// Returns a dice pool the entity has based on the value of their skill stat
    /// </summary>
    /// <param name="skillName">Name of the skill</param>
    public DicePool GetSkillRoll(string skillName) {
      // An owned skill's Roll wins. The lookup uses the name exactly as given, so it must already
      // be lowercase to match a key.
      if (skills != null && !string.IsNullOrWhiteSpace(skillName) && skills.ContainsKey(skillName)) {
        return ((SkillStatistic)skills[skillName]).Roll;
      } else {
        // The fallback uses the rules template to find the primary statistic the skill is based
        // on. An unknown skill, or a missing base statistic, yields default(DicePool).
        var skillTemplate = storage.GameRules.GetStat<SkillStatistic>(skillName);
        if (skillTemplate != null && primaryStats != null && primaryStats.ContainsKey(skillTemplate.statName)) {   // if we don't have that skill and the character has a primary stat the skill is based on
          DiceValueStatistic skillBase = (DiceValueStatistic)primaryStats[skillTemplate.statName] ;             // then create a roll out of 0dX+1 where X is the primary stat the skill uses
          return new DicePool(0, 1, skillBase.DieSize, null, null);
        } else
          return default(DicePool);
      }
    }

    /// <summary>
    /// Returns the statistic's Value when it exists and is used. It returns 0 when the statistic is
    /// unused, absent from this entity or unknown to the rules, and the group comes from the rules
    /// template.
    /// </summary>
    public int GetStatInt(string statName) {
      statName = statName.ToLower();
      var stat = storage.GameRules.GetStat<AbstractStatistic>(statName);

      if (stat != null) {
        switch(stat.statGroup) {
          case StatGroup.PrimaryStats:
            if(primaryStats != null && primaryStats.ContainsKey(statName)) {
              var x = primaryStats[statName];
              return x.IsUsed ? x.Value : 0;
            } break;
          case StatGroup.TacticalStats:
            if(tacticalStats != null && tacticalStats.ContainsKey(statName)) {
              var x = tacticalStats[statName];
              return x.IsUsed ? x.Value : 0;
            } break;
          case StatGroup.Pools:
            if(pools != null && pools.ContainsKey(statName)) {
              var x = pools[statName];
              return x.IsUsed ? x.Value : 0;
            } break;
          case StatGroup.Thresholds:
            if(thresholds != null && thresholds.ContainsKey(statName)) {
              var x = thresholds[statName];
              return x.IsUsed ? x.Value : 0;
            } break;
          case StatGroup.Skills:
            if(skills != null && skills.ContainsKey(statName)) {
              var x = skills[statName];
              return x.IsUsed ? x.Value : 0;
            } break;
        }
      }
      return 0;
    }

    /// <summary>
    /// Returns default when the name is absent and throws only for a null dictionary.
    /// </summary>
    private T GetStatFromDict<T>(ref Dictionary<string, T> dict, string statName) where T : AbstractStatistic {
      if (dict == null)
        throw new ArgumentNullException();
      if (dict.ContainsKey(statName))
        return dict[statName];
      else
        return default;
    }

    /// <summary>
    /// Null, "" and "-1" switch the statistic off. Anything else goes to Parse, which requires a
    /// SettableStatistic.
    /// </summary>
    private void SetStatOrNullByGroup<T>(ref Dictionary<string, T> dict, string statName, string value) where T : AbstractStatistic {
      T stat = GetStatFromDict<T>(ref dict, statName);
      if (value == null || value == "" || value == "-1") {
        stat.IsUsed = false;
      } else {
        if (!(stat is SettableStatistic asSettable))
          throw new ArgumentException("warning: SetStatOrNullByGroup recieved a non-SettableStatistic");
        else
          asSettable.Parse(value);
      }
    }

    /// <summary>
    /// A null source yields a null destination. Otherwise each statistic is deep-copied under the
    /// same key, with owner as its new owner.
    /// </summary>
    private void CopyStatDictToNew<T>(Dictionary<string, T> source, out Dictionary<string, T> dest, Entity owner) where T : AbstractStatistic{
      if (source != null) {
        dest = new Dictionary<string, T>();
        foreach (KeyValuePair<string, T> kvp in source) {
          dest[kvp.Key] = (T)kvp.Value.DeepCopy(owner);
        }
      } else
        dest = null;
    }

    /// <summary>
    /// Adds a deep copy of each template under its lowercase name only when that key is missing, so
    /// existing values survive. Every entry, old or new, then gets this entity as owner, and a null
    /// source or destination throws.
    /// </summary>
    private void PopulateExistingStatDict<T>(List<T> source, ref Dictionary<string, T> dest, Entity owner) where T : AbstractStatistic{
      if (source == null || dest == null)
        throw new ArgumentNullException("dictionaries cannot be null.");
      foreach (T stat in source) {
        if (!dest.ContainsKey(stat.Name.ToLower()))
          dest[stat.Name.ToLower()] = (T)stat.DeepCopy(owner);
        dest[stat.Name.ToLower()].owner = this;
      }
    }
  }
}
