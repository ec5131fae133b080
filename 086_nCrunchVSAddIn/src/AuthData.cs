/*
 * Exposes a static byte array and a fixed start date.
 */
using System;

namespace nCrunch.VSAddIn
{
    public class AuthData
    {
        public static byte[] NCrunchAuthData = new byte[0];

        public static DateTime ApplicableLicensesStartDate = new DateTime(2017, 7, 12);
    }
}
