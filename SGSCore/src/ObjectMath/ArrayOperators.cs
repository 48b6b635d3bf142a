/*
 * Average, Max, Min and Sum each reduce a list of operands to one decimal. Each Recalculate first
 * calls GetStatRefs, so an operator built from stat names has its operands replaced by the owner's
 * current integer stat values. It then recalculates every operand against that owner and applies
 * the LINQ aggregate. Implicit conversions let arrays of operators, decimals or stat names stand
 * in for these operators.
 */
using System.Linq;

namespace SGSCore.ObjectMath
{
    public class Average : AbstractArray {
        public Average(AbstractOperator[] operators) : base(operators) {
            
        }		
        public Average(decimal[] integers): base(integers) {
            
        }
        public Average(decimal a, decimal b): base(a, b) {
            
        }
        public Average(params string[] statNames): base(statNames) {
            
        }
        public Average(string statA, string statB): base(statA, statB) {
            
        }
        /// <summary>
        /// Every operand is recalculated against the same owner, so nested operators, such as a Sum
        /// inside an Average, read that owner's stats too.
        /// </summary>
        public override decimal Recalculate(Entity owner) {
            base.GetStatRefs(owner);

            // Average over no operands throws InvalidOperationException.
            var result = this.operators.Select(x => x.Recalculate(owner)).Average();
            // Truncates toward zero: (3 + 4) / 2 = 3.5 gives 3, and -3.5 gives -3.
            return System.Math.Truncate(result);
        }
        /// <summary>
        /// A string[] converts to a stat-name Average, whose operands stay unset until the first
        /// Recalculate fills them from the owner.
        /// </summary>
        public static implicit operator Average(AbstractOperator[] a) => new Average(a);
        public static implicit operator Average(decimal[] a) => new Average(a);
        public static implicit operator Average(string[] a) => new Average(a);
    }
    public class Max : AbstractArray {
        public Max(AbstractOperator[] operators) : base(operators) {

        }
        public Max(decimal[] decimals) : base(decimals) {

        }
        public Max(decimal a, decimal b): base(a, b) {

        }
        public Max(params string[] statNames): base(statNames) {
            
        }
        public Max(string statA, string statB): base(statA, statB) {
            
        }
        /// <summary>
        /// Stat values are read again on every call, so Max("str", "dex") with str 4 and dex 7
        /// gives 7, and it gives 4 once dex drops to 2.
        /// </summary>
        public override decimal Recalculate(Entity owner) {
            base.GetStatRefs(owner);
            // Max throws on an empty operand list.
            return this.operators.Select(x => x.Recalculate(owner)).Max();
        }
        public static implicit operator Max(AbstractOperator[] a) => new Max(a);
        public static implicit operator Max(decimal[] a) => new Max(a);
        public static implicit operator Max(string[] a) => new Max(a);
    }

    public class Min : AbstractArray {
        public Min(AbstractOperator[] operators) : base(operators) {

        }		
        public Min(decimal[] decimals): base(decimals) {
            
        }
        public Min(decimal a, decimal b) : base(a, b) {

        }
        public Min(string[] statNames) : base(statNames) {

        }
        public Min(string statA, string statB) : base(statA, statB) {

        }
        /// <summary>
        /// Unlike Average, the result is not truncated, so the smallest operand value is returned
        /// as computed.
        /// </summary>
        public override decimal Recalculate(Entity owner) {
            base.GetStatRefs(owner);
            // Min throws on an empty operand list.
            return this.operators.Select(x => x.Recalculate(owner)).Min();
        }
        public static implicit operator Min(AbstractOperator[] a) => new Min(a);
        public static implicit operator Min(decimal[] a) => new Min(a);
        public static implicit operator Min(string[] a) => new Min(a);
    }

    public class Sum : AbstractArray {
        /// <summary>
        /// With params, operators can be listed inline, as in new Sum(a, b, c) with three operands.
        /// </summary>
        public Sum(params AbstractOperator[] operators) : base(operators) {

        }		
        public Sum(decimal[] decimals): base(decimals) {
            
        }
        public Sum(decimal a, decimal b) : base(a, b) {

        }
        public Sum(params string[] statNames) : base(statNames) {

        }
        public override decimal Recalculate(Entity owner) {
            base.GetStatRefs(owner);
            // Sum of an empty list is 0.
            return this.operators.Select(x => x.Recalculate(owner)).Sum();
        }
        public static implicit operator Sum(AbstractOperator[] a) => new Sum(a);
        public static implicit operator Sum(decimal[] a) => new Sum(a);
        public static implicit operator Sum(string[] a) => new Sum(a);
    }

}
