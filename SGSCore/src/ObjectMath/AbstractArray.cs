/*
 * Base for operators that hold a list of operands, given either directly as operators or numbers,
 * or as stat names that are resolved later against an entity. With the name constructors,
 * operators stays null until a subclass calls GetStatRefs with the owner. ToString prints the stat
 * names when there are any, otherwise the operands, each title-cased.
 */
using System.Linq;

namespace SGSCore.ObjectMath
{
    public abstract class AbstractArray : AbstractOperator
    {
        protected AbstractOperator[] operators;
        protected readonly string[] statNames;
        public AbstractArray(AbstractOperator[] operands) {
            this.operators = operands;
        }

        public AbstractArray(decimal[] decimals) {
            this.operators = decimals.Select(x => (RealNumber)x).ToArray();
        }
        public AbstractArray(decimal a, decimal b) {
            this.operators = new AbstractOperator[] { a, b };
        }
        public AbstractArray(string[] statNames) {
            this.statNames = statNames;
        }
        public AbstractArray(string statA, string statB) {
            this.statNames = new string[] { statA, statB };
        }
        /// <summary>
        /// Replaces operators with one entry per stat name, in the same order, taken from
        /// owner.GetStatInt. With no names it returns early and keeps the operands given to the
        /// constructor.
        /// </summary>
        protected void GetStatRefs(Entity owner) {
            if (statNames == null || statNames.Length == 0) return;
            var converted = new System.Collections.Generic.List<AbstractOperator>();
            foreach(var stat in statNames) {
                converted.Add(owner.GetStatInt(stat));
            }
            operators = converted.ToArray();
        }

        public override string ToString()
        {
            if (statNames == null) {
                return GetType().Name + "(" + string.Join(", ", operators.Select(x => x.ToString().TitleCase())) + ")";
            }
            return GetType().Name + "(" + string.Join(", ", statNames.Select(x => x.TitleCase())) + ")";
        }

    }
}
