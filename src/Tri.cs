/*
 * Represents a triangle by three vertex indices and makes comparison independent of their order.
 * Equals checks that each index of one triangle occurs in the other, and GetHashCode hashes a key
 * built from the sorted indices. As a result Tri(1, 2, 3) and Tri(3, 1, 2) are equal and hash
 * alike. DeepCopy also carries over the reference field.
 */
using System;

namespace FenteLix
{
    class Tri
    {
        // -----------------------------------------------------------------
        // Public Fields
        // -----------------------------------------------------------------
        public int a;
        public int b;
        public int c;
        public static int pointCnt = 500000;
        public int reference = 0;

        // -----------------------------------------------------------------
        // Constructor(int,int,int)
        // -----------------------------------------------------------------
        public Tri(int a, int b, int c)
        {
            this.a = a;
            this.b = b;
            this.c = c;
        }

        // -----------------------------------------------------------------
        // Contains(int)
        // -----------------------------------------------------------------
        public bool Contains(int index)
        {
            // Returns false only when index matches none of a, b and c.
            if ((a != index) && (b != index) && (c != index))
                return false;
            return true;
        }

        // -----------------------------------------------------------------
        // GetHashString()
        // -----------------------------------------------------------------
        public string GetHashString()
        {
            // Three compare-and-swap steps sort the copies into ascending order; example: 7, 3, 5
            // becomes 3, 7, 5, then 3, 5, 7, and the last check leaves it as is, giving
            // 000003000005000007.
            int aa = a;
            int bb = b;
            int cc = c;
            int tmp;
            if (aa > bb)
            {
                tmp = aa;
                aa = bb;
                bb = tmp;
            }
            if (bb > cc)
            {
                tmp = bb;
                bb = cc;
                cc = tmp;
            }
            if (aa > bb)
            {
                tmp = aa;
                aa = bb;
                bb = tmp;
            }
            // Each index is zero-padded to six digits, so the three numbers sit at fixed places in
            // the key.
            return aa.ToString("000000") + bb.ToString("000000") + cc.ToString("000000");
        } // GetHashString()

        // -----------------------------------------------------------------
        // Equals(object)
        // -----------------------------------------------------------------
        public override bool Equals(object obj)
        {
            // Null and any object that is not a Tri are not equal.
            Tri tri = obj as Tri;
            if (tri == null)
                return false;
            // Equality is by membership; example: Tri(4, 8, 9) equals Tri(9, 4, 8) because 4, 8
            // and 9 each occur in the other.
            if (tri.Contains(this.a) && tri.Contains(this.b) && tri.Contains(this.c))
                return true;
            return false;
        }

        // -----------------------------------------------------------------
        // GetHashCode()
        // -----------------------------------------------------------------
        public override int GetHashCode()
        {
            // Taken from the sorted key, so triangles that Equals matches hash alike.
            return GetHashString().GetHashCode();
        }

        // -----------------------------------------------------------------
        // ToString()
        // -----------------------------------------------------------------
        public override string ToString()
        {
            return "Triangle [" + a + ", " + b + ", " + c + "]";
        }

        // -----------------------------------------------------------------
        // DeepCopy()
        // -----------------------------------------------------------------
        public Tri DeepCopy()
        {
            Tri copy = new Tri(a, b, c);
            // The constructor leaves reference at 0, so it is copied separately.
            copy.reference = reference;
            return copy;
        }

    } // Tri
} // namespace
