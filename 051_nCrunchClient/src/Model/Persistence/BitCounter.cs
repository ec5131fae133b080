/*
 * Finds how many bits a uint needs by shifting it left until its top bit is set; for example, 5
 * gives 3 and 0 gives 0.
 */
namespace nCrunch.Client.Model.Persistence
{
    public static class BitCounter
    {
        public static int GetBitsRequiredToStoreValue(uint value)
        {
            const uint base10Shift = 0x80000000;

            for (var i = 32; i > 0; i--)
            {
                if ((base10Shift & value) > 0)
                    return i;
                value <<= 1;
            }

            return 0;
        }
    }
}
