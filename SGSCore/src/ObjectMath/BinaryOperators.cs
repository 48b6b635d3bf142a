/*
 * Binary nodes of the expression tree. Each one stores two operands. On Recalculate it evaluates
 * both against the same owner, left before right, and then combines the two results. ToString
 * wraps each pair in parentheses, so nested trees print with explicit grouping and no reliance on
 * precedence.
 */
namespace SGSCore.ObjectMath
{
    public class Add : AbstractOperator {
        private readonly AbstractOperator a;
        private readonly AbstractOperator b;
        public Add(AbstractOperator a, AbstractOperator b) {
            this.a = a;
            this.b = b;
        }
        public override decimal Recalculate(Entity owner) {
            return a.Recalculate(owner) + b.Recalculate(owner);
        }
        public override string ToString()
        {
            return "(" + a.ToString() + "+" + b.ToString() + ")";
        }

    }

    public class Divide : AbstractOperator {
        private readonly AbstractOperator a;
        private readonly AbstractOperator b;
        public Divide(AbstractOperator a, AbstractOperator b) {
            this.a = a;
            this.b = b;
        }
        public override decimal Recalculate(Entity owner) {
            // Decimal division keeps up to 28 significant digits, so 1 divided by 3 gives
            // 0.3333333333333333333333333333. A zero right operand makes decimal division throw
            // DivideByZeroException.
            return a.Recalculate(owner) / b.Recalculate(owner);
        }
        public override string ToString()
        {
            return $"({a}/{b})";
        }
    }

    public class Multiply : AbstractOperator {
        private readonly AbstractOperator a;
        private readonly AbstractOperator b;
        public Multiply(AbstractOperator a, AbstractOperator b) {
            this.a = a;
            this.b = b;
        }
        public override decimal Recalculate(Entity owner) {
            return a.Recalculate(owner) * b.Recalculate(owner);
        }
        public override string ToString()
        {
            return $"({a}×{b})";
        }
    }
}
