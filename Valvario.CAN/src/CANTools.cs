using Valvario.Common;

namespace Valvario.CAN
{
    /// <summary>
    /// Helpers for building acceptance masks and converting between byte counts and CAN FD length
    /// codes.
    /// </summary>
    public static class CANTools
    {
        /// <summary>
        /// Creates a CAN ID filter mask from a single ID.
        /// Bits in the mask will be 0 where the ID has a 1, and 1 where the ID has a 0.
        /// </summary>
        public static int CreateMaskFromID(int id)
        {
            // LimitTo_29Bit keeps only the extended identifier bits, so inverting then clipping
            // again yields a 29-bit mask.
            uint mask = 0;
            mask |= (uint)id.LimitTo_29Bit();

            // Invert the mask
            uint neg = ~mask;

            return (int)neg.LimitTo_29Bit();
        }

        /// <summary>
        /// Creates a CAN ID filter mask from a range of IDs.
        /// Bits in the mask will be 0 where the ID has a 1, and 1 where the ID has a 0.
        /// </summary>
        public static int CreateMaskFromRange(int min, int max)
        {
            // An equal min and max is rejected too, so a single ID must go through
            // CreateMaskFromID.
            if (min >= max)
            {
                throw new Exception("Min must be less than Max.");
            }

            uint mask = 0;
            // The mask is built from the bits that vary across the range: every bit below the
            // highest bit where min and max differ; min 0x100 and max 0x103 give diff 3, so the
            // two lowest bits end up 0.
            uint diff = (uint)(max.LimitTo_29Bit() ^ min.LimitTo_29Bit());
            diff |= diff >> 1; diff |= diff >> 2; diff |= diff >> 4; diff |= diff >> 8; diff |= diff >> 16;


            mask |= diff;

            // Invert the mask
            uint neg = ~mask;

            return (int)neg.LimitTo_29Bit();
        }

        /// <summary>
        /// Creates a CAN ID filter mask from a collection of IDs.
        /// Bits in the mask will be 0 where the ID has a 1, and 1 where the ID has a 0.
        /// </summary>
        public static int CreateMaskFromCollection(int[] idCollection)
        {
            uint mask = 0;
            // Every bit set in any ID becomes 0 in the result; an empty array gives an all-ones
            // 29-bit mask, 0x1FFFFFFF.
            foreach (var id in idCollection)
            {
                mask |= (uint)id.LimitTo_29Bit();
            }

            // Invert the mask
            uint neg = ~mask;
            return (int)neg.LimitTo_29Bit();
        }

        /// <summary>
        /// Gets the length in bytes from a CAN DLC.
        /// </summary>
        public static int GetLengthFromDLC(int dlc)
        {
            // Codes above 15 are not valid DLCs and map to zero bytes; codes 0 to 8 equal their
            // byte count, and negatives pass through unchanged.
            if (dlc > 15)
            {
                return 0;
            }

            return dlc switch
            {
                9 => 12,
                10 => 16,
                11 => 20,
                12 => 24,
                13 => 32,
                14 => 48,
                15 => 64,
                _ => dlc
            };
        }

        /// <summary>
        /// Gets the DLC from the length in bytes.
        /// </summary>
        public static int GetDLCFromLength(int length)
        {
            // Rounds up to the next CAN FD size, so 13 bytes needs code 10 (16 bytes); anything
            // above 64 still gives 15.
            if (length > 48) return 15;
            if (length > 32) return 14;
            if (length > 24) return 13;
            if (length > 20) return 12;
            if (length > 16) return 11;
            if (length > 12) return 10;
            if (length > 8) return 9;
            return length.LimitToRange(0, 8);
        }

        /// <summary>
        /// Validates the length of a CAN message based on whether CAN FD is allowed.
        /// </summary>
        public static int ValidateCanLength(int length, bool allowFd = false)
        {
            // Classic CAN clips to 8 bytes; with FD allowed the length rounds up to the next valid
            // payload size, e.g. 30 becomes 32.
            if (!allowFd && length > 8)
            {
                return 8;
            }
            else
            {
                // Lengths above 64 also return 64, so callers never get a payload the DLC table
                // cannot express.
                if (length > 48) return 64;
                if (length > 32) return 48;
                if (length > 24) return 32;
                if (length > 20) return 24;
                if (length > 16) return 20;
                if (length > 12) return 16;
                if (length > 8) return 12;
                return length.LimitToRange(0, 8);
            }
        }    
    }
}
