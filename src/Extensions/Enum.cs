/*
 * Lists the values of enum type T. The struct, IConvertible constraint also admits types such as
 * int, so the getter throws ArgumentException for them.
 */
using System;

namespace JalvaRo.Extensions
{
    public class Enum<T> where T : struct, IConvertible
    {
        public static Array Values
        {
            get
            {
                if (!typeof(T).IsEnum)
                {
                    throw new ArgumentException("T must be an enumerated type");
                }

                return Enum.GetValues(typeof(T));
            }
        }
    }
}
