/*
 * Gives the current UTC time through a single static property over DateTime.UtcNow.
 */
using System;

namespace nCrunch.Common
{
    public static class CurrentDate
    {
        public static DateTime UtcNow
        {
            get { return DateTime.UtcNow; }
        }
    }
}
