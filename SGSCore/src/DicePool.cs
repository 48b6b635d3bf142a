/*
 * Holds a dice expression as a count per DieSize plus a list of flat bonuses, built by the
 * constructor or parsed by TryParse. The operators and IncrementDice build each result through the
 * constructor. ToString formats the dice map and DoRoll rolls it, using each size's integer value
 * as its number of faces. SetBonus passes its own dictionary to the new pool, so the two pools
 * share it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SGSCore
{
    public struct DicePool
    {
        
        /// <summary>
        /// Maps each die size to how many dice of that size; it can be the caller's dictionary,
        /// kept by reference.
        /// </summary>
        public readonly Dictionary<DieSize, int> dice;
        public readonly List<int> bonuses;
        /// <summary>
        /// Sum of the bonuses, taken once in the constructor; TotalBonus returns it without summing
        /// again.
        /// </summary>
        readonly int totalBonus;

        /// <summary>
        /// A nonzero bonus wins, and the bonuses array is read only when bonus is zero, which
        /// operator + relies on. A positive number writes into the given dictionary itself: new
        /// DicePool(0, 2, size, d) sets d[size] to 2 even if it held 5.
        /// </summary>
        public DicePool( int bonus, int number = 0, DieSize dieSize = DieSize.none, Dictionary<DieSize,int> dice = null, int[] bonuses = null)
        {
            if (dice == null) this.dice = new Dictionary<DieSize, int>();
            else this.dice = dice;
            this.bonuses = new List<int>();
            if (number < 0) throw new ArgumentException(String.Format("Negative dice is nonsensical: {0} {1}", number, dieSize));
            else if (number > 0 && dieSize > 0)
            {
               
                this.dice[dieSize] = number;
            }
            if (bonus != 0)
            {
                this.bonuses.Add(bonus);
            }
            else if (bonuses != null)
            {
               
                this.bonuses.AddRange(bonuses);
            }
            totalBonus = this.bonuses.Sum();
        }

        public int TotalBonus
        {
            get
            {
                return totalBonus;
            }
        }

        
        /// <summary>
        /// Accepts one word (a bonus or one die), two (die then bonus, or count then die) or three
        /// (count, die, bonus); anything else returns false with a default pool whose dice and
        /// bonuses are null.
        /// </summary>
        static public bool TryParse(string text, out DicePool roll)
        {
            if (String.IsNullOrWhiteSpace(text))
            {
                roll = default(DicePool);
                return false;
            }
            // Splits before each 'd', '+' or '-' while keeping the sign, so "2d6+3" becomes "2",
            // "d6", "+3"; not at the start, so "d6" stays one word.
            var words = Regex.Split(text, @"(?<!^)(?=[d+-])");
            if (words.Length == 1)
            {
                if (int.TryParse(words[0], out int num))
                {
                    roll = new DicePool(num, 0, DieSize.none);                    
                    return true;
                }
                if (Enum.TryParse(words[0], out DieSize range))
                {
                    roll = new DicePool(0, 1, range);
                    return true;
                }
            }
            else if (words.Length == 2)
            {
                // Enum.TryParse also accepts numeric text, so a count-then-die pair passes the
                // first test here, fails int.TryParse on the die word and falls to the next
                // branch.
                if (Enum.TryParse(words[0], out DieSize range) && int.TryParse(words[1], out int num))
                {
                    roll = new DicePool(num, 1, range);
                    return true;
                }
                if (int.TryParse(words[0], out int num2) && Enum.TryParse(words[1], out DieSize range2))
                {
                    roll = new DicePool(0, num2, range2);
                    return true;
                }
            }
            else if ( words.Length == 3 )
            {
                // For "2d6+3", int.TryParse reads "+3" with its sign, so the pool gets two dice
                // and bonus 3.
                if (int.TryParse(words[0], out int num) && Enum.TryParse(words[1], out DieSize range) && int.TryParse(words[2], out int num2))
                {
                    roll = new DicePool(num2, num, range);
                    return true;
                }
            }
            roll = default(DicePool);
            return false;
        }

        public bool IsBlank()                     
        {
            if (dice.Values.Count > 0) return false;
            if (bonuses.Count > 0) return false;            
            return true;
        }

        /// <summary>
        /// Keeps this pool's dice dictionary, shared by reference, and replaces all bonuses with
        /// the one given; a zero bonus leaves none.
        /// </summary>
        public DicePool SetBonus(int bonus)
        {
            return new DicePool( bonus, 0, DieSize.none, this.dice);
        }

        /// <summary>
        /// Counts for each size in either pool are added into a new dictionary, so neither
        /// operand's map changes; bonuses are joined as a list, not summed.
        /// </summary>
        static public DicePool operator +(DicePool a, DicePool b)
        {
            List<int> bonuses = new List<int>();
            if (a.bonuses != null) bonuses.AddRange(a.bonuses);
            if (b.bonuses != null) bonuses.AddRange(b.bonuses);
            Dictionary<DieSize, int> newDice = new Dictionary<DieSize, int>();
            foreach (DieSize die in Enum.GetValues(typeof(DieSize)))
            {
                if (a.dice.ContainsKey(die))
                {
                    if (newDice.ContainsKey(die)) newDice[die] += a.dice[die];
                    else newDice[die] = a.dice[die];
                }
                if (b.dice.ContainsKey(die))
                {
                    if (newDice.ContainsKey(die)) newDice[die] += b.dice[die];
                    else newDice[die] = b.dice[die];
                }
            }
            return new DicePool(0, 0 , DieSize.none, newDice, bonuses.ToArray());
        }

        static public DicePool operator +(DicePool a, int b)
        {                        
            return a + new DicePool(b);
        }
        /// <summary>
        /// Appends the negated value as one more bonus, so pool - 2 adds -2.
        /// </summary>
        static public DicePool operator -(DicePool a, int b)
        {
            return a + new DicePool(-1 * b);
        }

        /// <summary>
        /// Adds one die of the size with the most dice. With biasLower, a tie goes to the size met
        /// last when enumerating the dictionary (&gt;=); otherwise it goes to the first (&gt;). A
        /// pool with no dice is returned unchanged.
        /// </summary>
        public DicePool IncrementDice(bool biasLower = true)
        {
            if (dice == null || dice.Count == 0) return this;
            DieSize largestDie = DieSize.none;
            int comparison = 0;
            foreach (DieSize die in dice.Keys)
            {
                if (biasLower)
                {
                    if (dice[die] >= comparison)
                    {
                        largestDie = die;
                        comparison = dice[die];
                    }
                }
                else
                {
                    if (dice[die] > comparison)
                    {
                        largestDie = die;
                        comparison = dice[die];
                    }
                }
            }
            return this + new DicePool(0, 1, largestDie);
        }

        /// <summary>
        /// Each entry prints as count then die name with no separator. Bonuses collapse to one
        /// signed sum, so 3 and -1 print as "+2", and a zero sum prints nothing.
        /// </summary>
        public override string ToString()
        {
            StringBuilder answer = new StringBuilder();
            if (dice != null && dice.Count > 0)
            {
                foreach (DieSize dieKey in dice.Keys)
                {
                    answer.Append($"{dice[dieKey]}{dieKey}");
                }
            }
            if (bonuses != null && bonuses.Count > 0)
            {
                int bonus = bonuses.Sum();
                if (bonus > 0)
                {
                    answer.Append("+");
                    answer.Append(bonus);
                }
                else if (bonus < 0)
                {
                    answer.Append(bonus);
                }
            }

            

            return answer.ToString();
        }

        public string PrintRollAndTotal()
        {
            // Rolls again on each call, so the total can change from one call to the next.
            return this.ToString() + " = " + this.DoRoll().ToString();
        }

        /// <summary>
        /// Two dice of a size valued 6, plus a bonus of 3, give a total from 5 to 15.
        /// </summary>
        public int DoRoll()
        {
            Random rand = new Random();
            int total = 0;
            foreach (DieSize size in dice.Keys)
            {
                for (int i = 0; i < dice[size]; i++)
                {
                    // Random.Next's upper bound is exclusive, so it is one past the die's size.
                    int chosen = rand.Next(1, (int)size + 1);
                    total += chosen;
                }
            }
            total += bonuses.Sum();
            return total;
        }
    }

   
}
