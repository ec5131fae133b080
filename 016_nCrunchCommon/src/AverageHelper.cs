/*
 * Updates an integer mean from its count, and the division truncates: an average of 10 over 2
 * values plus 15 gives 35 / 3 = 11.
 */
namespace nCrunch.Common
{
    public static class AverageHelper
    {
        public static int AddToAverage(int newValue, int existingAverage, int existingCount)
        {
            return (existingAverage * existingCount + newValue) / (existingCount + 1);
        }

        public static int RemoveFromAverage(int removeValue, int existingAverage, int existingCount)
        {
            // Removing the only value leaves no mean and avoids a division by zero.
            if (existingCount == 1)
                return 0;

            return (existingAverage * existingCount - removeValue) / (existingCount - 1);
        }
    }
}
