/*
 * Root of the expression tree: each node computes a decimal for a given entity through
 * Recalculate. The implicit conversions let plain ints, decimals and strings stand in as Integer,
 * RealNumber and StatRef nodes.
 */
using System;

namespace SGSCore.ObjectMath
{
    public abstract class AbstractOperator {
        public abstract decimal Recalculate(Entity owner);
        public abstract override string ToString();
        
		public static implicit operator AbstractOperator(int a) => new Integer(a);
        public static implicit operator AbstractOperator(decimal a) => new RealNumber(a);
        public static implicit operator AbstractOperator(string a) => new StatRef(a);
        /// <summary>
        /// Truncate moves toward zero, so -2.7 gives -2 and 2.7 gives 2. The Ceiling in RoundUp
        /// gives -2 and 3 for the same values.
        /// </summary>
        public int RoundToZero(Entity owner) {
            return (int)Math.Truncate(this.Recalculate(owner));            
        }
        public int RoundUp(Entity owner) {
            return (int)Math.Ceiling(this.Recalculate(owner));            
        }

    }
}
