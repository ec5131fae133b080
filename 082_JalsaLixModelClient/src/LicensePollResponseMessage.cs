/*
 * Holds a license server's poll reply: a result code and, only on success, the new token expiry.
 * On the wire an Int32 result is followed by the expiry as Int64 ticks only for Success, so a
 * success takes 12 bytes and any other result 4. DateTime Kind is not carried, so a date read back
 * has Kind Unspecified.
 */
namespace JalsaLix.Model.Client;

using System;
using System.IO;

public class LicensePollResponseMessage
{
    public LicensePollResponseMessage(DateTime newTokenExpiryDate)
    {
        NewTokenExpiryDate = newTokenExpiryDate;
        Result = LicensePollResult.Success;
    }

    public LicensePollResponseMessage(LicensePollResult result)
    {
        Result = result;
    }

    public DateTime NewTokenExpiryDate { get; private set; }

    public LicensePollResult Result { get; private set; }

    public static LicensePollResponseMessage FromBinary(BinaryReader reader)
    {
        var result = (LicensePollResult) reader.ReadInt32();
        if (result == LicensePollResult.Success)
            return new LicensePollResponseMessage(new DateTime(reader.ReadInt64()));

        return new LicensePollResponseMessage(result);
    }

    public void ToBinary(BinaryWriter writer)
    {
        writer.Write((int) Result);
        if (Result == LicensePollResult.Success)
            writer.Write(NewTokenExpiryDate.Ticks);
    }
}
