/*
 * Records the build's year, month and day as compile-time integer constants.
 */
using System;

namespace nCrunch.VSAddIn
{
    public static class BuildTime
    {
        public const Int32 BuildYear = 2021;
        public const Int32 BuildMonth = 07;
        public const Int32 BuildDay = 11;
    }
}
