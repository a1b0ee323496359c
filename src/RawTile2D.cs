/*
 * Stores an 8x8 tile as two 64-bit planes and reads 2-bit pixel values from them; equality and
 * ordering compare the planes.
 */
using System;

namespace NesEmu
{
    public class RawTile2D {
        public UInt64 low;
        public UInt64 high;
        public UInt32 hash;
 
        public RawTile2D () { }
    
        public RawTile2D Clone () {
            return (RawTile2D)this.MemberwiseClone ();
        }
    
        /// <summary>
        /// Each 32-bit half is added and then multiplied by 23, and the truncated result is also
        /// cached in hash.
        /// </summary>
        public override int GetHashCode () {
            long res = 2166136261;
            res = (res + (int)(this.low >> 32)) * 23;
            res = (res + (int)(this.low)) * 23;
            res = (res + (int)(this.high >> 32)) * 23;
            res = (res + (int)(this.high)) * 23;
            this.hash = (uint)(res);
            return (int)(res);
        }
    
        public int GetColor (int x, int y) {
            // Bit index is y*8 plus 7-x, so x=0, y=2 gives 7|16 = 23.
            int shift_amount = (~x & 7) | y << 3;
            // The low plane supplies bit 0 and the high plane bit 1, giving values 0 to 3.
            return (int)((this.low >> shift_amount) & 1) | (int)((this.high >> shift_amount) & 1) << 1;
        }
    
        public override bool Equals(object obj) {
             return obj is RawTile2D && this == (RawTile2D)obj;
        }
        
        /// <summary>
        /// Both operands are dereferenced, so a null operand throws instead of comparing.
        /// </summary>
        public static bool operator == (RawTile2D x, RawTile2D y) {
            return x.high == y.high && x.low == y.low;
        }
        
        public static bool operator != (RawTile2D x, RawTile2D y) {
            return !(x == y);
        }
        
        public static bool operator > (RawTile2D x, RawTile2D y) {
            return x.high > y.high || (x.high == y.high && x.low > y.low);
        }
        
        public static bool operator < (RawTile2D x, RawTile2D y) {
            return x.high < y.high || (x.high == y.high && x.low < y.low);
        }
    }
}
