/*
 * Thrown by DocumentDiffMap.CheckConsistency when the surviving mapped indices do not strictly
 * increase.
 */
using System;

namespace nCrunch.Core.ChangeTracking
{
    public class LineMapInconsistentException : Exception
    {
        #region Constructors

        public LineMapInconsistentException()
        {
        }

        #endregion
    }
}
