/*
 * Holds logged values in one of two forms, and the constructor used decides which: plain objects
 * after deduplication, or RdiDataValueDetails that keep log positions. IsDeduplicated and Count
 * both key off whether DeduplicatedValues is non-null. The RequiresTypeForSerialization attributes
 * list the primitive, string and custom payload types the values may carry.
 */
namespace nCrunch.Core.RuntimeDataInspection
{
    using System;
    using Common.Serialization;
    using TestRuntime.RuntimeDataInspection;

    [Serializable]
    [RequiresTypeForSerialization(typeof(bool))]
    [RequiresTypeForSerialization(typeof(char))]
    [RequiresTypeForSerialization(typeof(sbyte))]
    [RequiresTypeForSerialization(typeof(byte))]
    [RequiresTypeForSerialization(typeof(short))]
    [RequiresTypeForSerialization(typeof(ushort))]
    [RequiresTypeForSerialization(typeof(int))]
    [RequiresTypeForSerialization(typeof(uint))]
    [RequiresTypeForSerialization(typeof(long))]
    [RequiresTypeForSerialization(typeof(ulong))]
    [RequiresTypeForSerialization(typeof(float))]
    [RequiresTypeForSerialization(typeof(double))]
    [RequiresTypeForSerialization(typeof(string))]
    [RequiresTypeForSerialization(typeof(RdiCustomDataTypePayload))]
    public class RdiDataValueSet
    {
        /// <summary>
        /// Deduplicated form: Values stays null.
        /// </summary>
        public RdiDataValueSet(object[] values)
        {
            DeduplicatedValues = values;
        }

        /// <summary>
        /// Detailed form: DeduplicatedValues stays null, so IsDeduplicated is false.
        /// </summary>
        public RdiDataValueSet(RdiDataValueDetails[] values)
        {
            Values = values;
        }

        public int Count => IsDeduplicated ? DeduplicatedValues.Length : Values.Length;

        public bool IsDeduplicated => DeduplicatedValues != null;

        /// <summary>
        /// Keeps only the first limit entries of whichever array is in use, in the order given to
        /// the constructor. For example, 5 values with limit 3 keep the first 3, a limit of 0
        /// leaves an empty array, and 2 values with limit 3 are left untouched. When the length
        /// equals the limit, the array is replaced by an identical copy.
        /// </summary>
        public void LimitValues(int limit)
        {
            if (IsDeduplicated)
            {
                if (DeduplicatedValues.Length >= limit)
                {
                    var limitedValues = new object[limit];
                    Array.Copy(DeduplicatedValues, limitedValues, limit);

                    DeduplicatedValues = limitedValues;
                }
            }
            else
            {
                if (Values.Length >= limit)
                {
                    var limitedValues = new RdiDataValueDetails[limit];
                    Array.Copy(Values, limitedValues, limit);

                    Values = limitedValues;
                }
            }
        }

        public object[] DeduplicatedValues { get; private set; }

        public RdiDataValueDetails[] Values { get; private set; }
    }
}
