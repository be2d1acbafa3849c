/*
 * Identifies a stored record by file number, start offset and length, and can carry its bytes in
 * Data. Equality, the hash and both operators use only these three coordinates, so separately
 * built entries for the same region match in collections.
 */
using System;

namespace JalvaRo.DiskQueue.Implementation
{
    public class Entry : IEquatable<Entry>
    {
        /// <summary>
        /// Not part of equality or hashing, so two entries with different Data but the same
        /// coordinates compare equal.
        /// </summary>
        public byte[] Data { get; set; }

        public Entry(int fileNumber, int start, int length)
        {
            FileNumber = fileNumber;
            Start = start;
            Length = length;
        }

        /// <summary>
        /// Copies the coordinates of an Operation and leaves Data null.
        /// </summary>
        public Entry(Operation operation)
            : this(operation.FileNumber, operation.Start, operation.Length)
        {
        }

        public int FileNumber { get; }
        public int Start { get; }
        public int Length { get; }

        public bool Equals(Entry obj)
        {
            if (ReferenceEquals(obj, null))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return obj.FileNumber == FileNumber && obj.Start == Start && obj.Length == Length;
        }

        /// <summary>
        /// Any object that is not an Entry becomes null through the as cast, and Equals(Entry) then
        /// returns false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return Equals(obj as Entry);
        }

        /// <summary>
        /// Mixes the three fields with multiplier 397. For file 1, start 0, length 10: (397 ^ 0) *
        /// 397 = 157609, then 157609 ^ 10 = 157603.
        /// </summary>
        public override int GetHashCode()
        {
            return ((FileNumber * 397) ^ Start) * 397 ^ Length;
        }

        /// <summary>
        /// Two nulls are equal and one null is unequal; otherwise static object.Equals dispatches
        /// to the overrides above.
        /// </summary>
        public static bool operator ==(Entry left, Entry right)
        {
            if (ReferenceEquals(left, null) || ReferenceEquals(right, null))
            {
                return ReferenceEquals(left, null) && ReferenceEquals(right, null);
            }

            return Equals(left, right);
        }

        public static bool operator !=(Entry left, Entry right)
        {
            if (ReferenceEquals(left, null) || ReferenceEquals(right, null))
            {
                return !ReferenceEquals(left, null) || !ReferenceEquals(right, null);
            }

            return !Equals(left, right);
        }
    }
}
