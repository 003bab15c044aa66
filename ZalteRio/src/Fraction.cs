/*
 * Exact rational number on BigInteger, always stored in lowest terms with a positive denominator
 * and zero as 0/1, so equal values have equal fields. Addition, subtraction and comparison all
 * rely on that normalized form.
 */
using System;
using System.Globalization;
using System.Numerics;

namespace ZalteRio
{
    // كسر دقيق بأعداد كبيرة — لتقسيم الفاتورة بلا أخطاء تقريب عشري
    // (1.500001 + 0.333333 ليست 1).
    public struct Fraction : IComparable<Fraction>
    {
        /// <summary>
        /// default(Fraction), such as an element of a new array, has Den 0 and is not a usable
        /// value; only the constructor normalizes.
        /// </summary>
        public readonly BigInteger Num;
        public readonly BigInteger Den; // > 0

        public Fraction(BigInteger num, BigInteger den)
        {
            if (den.IsZero)
            {
                throw new DivideByZeroException();
            }
            // Moving the sign to the numerator keeps Den positive: new Fraction(2, −4) becomes
            // −1/2.
            if (den.Sign < 0)
            {
                num = -num;
                den = -den;
            }
            BigInteger g = BigInteger.GreatestCommonDivisor(
                BigInteger.Abs(num), den);
            if (g > 1)
            {
                num = num / g;
                den = den / g;
            }
            if (num.IsZero)
            {
                den = 1; // الصفر بصيغة واحدة: 0/1
            }
            Num = num;
            Den = den;
        }

        public static readonly Fraction Zero = new Fraction(0, 1);
        public static readonly Fraction One = new Fraction(1, 1);

        public bool IsZero { get { return Num.IsZero; } }

        public static Fraction operator +(Fraction a, Fraction b)
        {
            // Results go back through the constructor, so 1/6 + 1/3 comes out as 1/2.
            return new Fraction(a.Num * b.Den + b.Num * a.Den, a.Den * b.Den);
        }

        public static Fraction operator -(Fraction a, Fraction b)
        {
            return new Fraction(a.Num * b.Den - b.Num * a.Den, a.Den * b.Den);
        }

        public int CompareTo(Fraction o)
        {
            // Cross-multiplying is exact, and it keeps the order correct only because both
            // denominators are positive.
            return (Num * o.Den).CompareTo(o.Num * Den);
        }

        public override string ToString()
        {
            return Num.ToString(CultureInfo.InvariantCulture) + "/"
                + Den.ToString(CultureInfo.InvariantCulture);
        }
    }
}
